/*
 * Runs a shared-capacity source test across the ports under test and returns whether every check
 * passed. Each step connects ports, ramps an electronic load up in quarter steps of a target
 * current and back down, and folds each LoadChangeCheck result into one result flag.
 * PowerTracker.Start and PowerTracker.Verify bracket groups of steps (4; 5 to 7; 8 to 12; 13 to
 * the end), so each Start must be matched by a Verify before the next Start. The shared voltages
 * and currents arrays hold a previous value in [0] and a new value in [1] per port, and they are
 * shifted before each load or connect change. A missing VIF ends the test at once; cancellation is
 * rethrown, other exceptions fail the test, and TestResult always receives the final flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;
using static QuadDraw.QuadraMAX;
using Newtonsoft.Json;

namespace QuadDraw
{
	public static partial class QMController
	{
		public static partial class SourceTests
		{
		/// <summary>
		/// Returns true only if every load-change check and every PowerTracker verification passed
		/// and no exception occurred; the same value is reported through TestResult.
		/// </summary>
		public static async Task<bool> Test_SharedCapacity( CancellationToken ct)
		{
			// Starts true and is only ever cleared, by assignment or by &=, so a single failed
			// check anywhere makes the whole test fail.
			bool retVal = true;
			// These hold only the most recent check result; the running outcome is kept in retVal.
			bool powCheck = false, valCheck = false;
			ct.ThrowIfCancellationRequested();
			QDView.DisplayResults("");
			QDView.DisplayResults(@"--------------------------------------------");
			QDView.DisplayResults(@"TD SPT.8 Shared Capacity Test");
			QDView.DisplayResults(@"--------------------------------------------");
			QDView.DisplayResults("");

			// Target full-scale current for the port being worked on; every step recomputes it
			// before using it, so no value carries over between steps.
			decimal currI=0m;


			try {
				// The test relies on VIF data (gangs, power types, connector types), so without a
				// VIF it returns false before any port is touched.
				if(!vifUsed)
				{
					QDView.DisplayResults("FAIL: VIF required for SPT.8.  Cannot override this requirement in settings.");
					return false;
				}
				await DisconnectAllPorts();
				await TestTakedown(false);
				//Step 3 
				QDView.DisplayResults("Step 3");
				// Clears the previous and new voltage and current records for each port under
				// test, so the first shift in step 4 starts from zero.
				foreach(var p in AllPorts().Where((x)=>underTest[x.PortIndex-1]).ToList())
				{
					voltages[p.PortIndex - 1][0] = 0m;
					voltages[p.PortIndex - 1][1] = 0m;
					currents[p.PortIndex - 1][0] = 0m;
					currents[p.PortIndex - 1][1] = 0m;
				}
				// Opens the tracking window for step 4; it is closed by the Verify call after the
				// per-port loop.
				PowerTracker.Start(ct, true, "Step4", new List<int>(new int[] { 0x422100, 0x422200, 0x422300, 0x431100, 0x431200, 0x431300 }));
				//step 4
				foreach (var p in AllPorts().Where((x) => underTest[x.PortIndex - 1]).ToList())
				{
					ct.ThrowIfCancellationRequested();
					voltages[p.PortIndex - 1][1] = 5m;
					p.ContractEstablished = false;
					// pos is the 1-based position of each entry in testSourceCaps, and every Fixed
					// entry is programmed as a sink capability at that position. PDO ends up as
					// the last Fixed entry, or stays null if there is none.
					ushort pos = 0;
					QMPort.SourceCapability PDO = null;
					foreach (var sc in testSourceCaps[p.PortIndex - 1])
					{
						pos++;
						if (sc.Type == QMPort.SourceCapability.PDO_Type.Fixed)
						{
							await SetSinkCap(p.PortIndex, pos, true, sc.Voltage, sc.MaxCurrent);
							PDO = sc;
						}
					}
					// A port with a Fixed PDO runs twice: loop 0 with the PD contract, and loop 1
					// after PDO is cleared and PD support is toggled. Without a Fixed PDO it runs
					// once, using the Type-C current only.
					var loops = 1;
					if (PDO != null)
					{
						await SetTypeCConfig(p.PortIndex, 0);
						loops++;
					}

					for (int  loopNum = 0;  loopNum < loops;  loopNum++)
					{
						QDView.DisplayResults("Step 4, Port: " + p.PortIndex + " LoopNum = "+loopNum);
						if(loopNum==1)
						{
							PDO = null;
							ushort qmportnum;
							GetQMPortNum(p.PortIndex, out qmportnum);
							// Masking with 3 maps the port number to 0 to 3. For example,
							// qmportnum 5 gives (5 - 1) & 3 = 0, and adding 4 then makes the
							// argument 4.
							var qmportnumber = (ushort)((qmportnum - 1) & 3);	//send QuadraMAX port 0-3
							qmportnumber += 4;									//enable chipbassed PR swap.
							await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
						}
						// After connecting, it waits 3 s when a PD contract is expected and 1 s
						// otherwise, then waits for interrupts. The contract wait applies only to
						// loop 0.
						SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
						await Task.Delay((PDO==null)?1000:3000);
						await WaitForInterrupts(p, ct);
						if (PDO!=null) await WaitForContract(p.PortIndex);
						await GetPortStatus(p.PortIndex);
						if(PDO!=null)
						{
							// Ports that need a power-role swap are set to UFP, sent a PR swap to
							// Sink, given 4 s, and then waited on for a contract again before the
							// contract check below.
							if(prSwapRequired[p.PortIndex-1])
							{
								await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
								await WaitForInterrupts(p, ct);
								await SendGeneralMessage(GetQMPortNum(p.PortIndex, out ushort dummy).QMIndex, (ushort)GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
								await Task.Delay(4000);
								await QMController.WaitForContract(p, 5f, ct, 3500);
							}
							// A missing contract fails the test; the loads below still run.
							if (!p.Status.ContractExists)
							{
								retVal = false;
								QDView.DisplayResults("Failure: Port " + p.PortIndex + " PUT Largest Fixed PDO is not found.");
							}
						}
						// The load is enabled whether or not a contract was found, so a failed
						// contract still goes through the full ramp.
						await EnableLoad(p.PortIndex);
						if (PDO != null)
						{
							currI = System.Convert.ToDecimal(PDO.MaxCurrent);
							voltages[p.PortIndex - 1][1] = System.Convert.ToDecimal(PDO.Voltage);
						}
						else
						{
							// Maps the Type-C current level to amps: 2 or more gives 3.0 A, 1
							// gives 1.5 A, and any other value gives 0.9 A.
							currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
							voltages[p.PortIndex - 1][1] = 5m;
						}
						
						// Ramps up in quarters of currI. For example, with currI = 3.0 the
						// expected currents are 0.75, 1.5, 2.25 and 3.0, and SetLoad receives 75,
						// 150, 225 and 300 (the same step scaled by 100). With currI = 0.9 and i =
						// 1 the record is 0.225, while Convert.ToUInt16(22.5) rounds to even and
						// gives 22.
						for (int i = 1; i <= 4; i++)
						{
							ct.ThrowIfCancellationRequested();
							// The old expected current moves into [0] before the new one is
							// written to [1], and this happens before SetLoad, so each check runs
							// after both records are updated.
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>( new int[] { 0x441000, 0x442000 })));
							retVal &= valCheck;
						}

						// Holds the full load for 2 s before ramping down.
						await Task.Delay(2000);

						// Counts down to i = 0, so the last step sets the load to zero before it
						// is disabled.
						for (int i = 3; i >= 0; i--)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0x441000, 0x442000 })));
							retVal &= valCheck;
						}

						await DisableLoad(p.PortIndex);
						SetVerified(await SetPortConnect(p.PortIndex, 0x00, true, 0));
						// The voltage before disconnect is kept in [0], and [1] becomes 0 to
						// record that the port is off.
						voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
						voltages[p.PortIndex - 1][1] = 0.0m;
						// Only after loop 1 is the toggle sent again without the +4, after the
						// port has been disconnected.
						if (loopNum == 1)
						{
							ushort qmportnum;
							GetQMPortNum(p.PortIndex, out qmportnum);
							var qmportnumber = (ushort)((qmportnum - 1) & 3);   //send QuadraMAX port 0-3
							await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
						}
					}
					// Clears the PDO so the next port starts without one.
					PDO = null;
				}

				// Closes the step-4 tracking window and adds its result to the overall flag.
				powCheck = PowerTracker.Verify();
				retVal &= powCheck;
				bool step5 = false;
				// Step 5 runs when the VIF has more than one gang or any VIF port is Assured. Step
				// 6 runs when any paired entry is Assured.
				if ((VIF.Gangs.Count > 1) || (VIF.Ports.Any(x => x.Value.Port_Source_Power_Type == VIF.PowerType.Assured))) step5 = true;
				bool step6 = false;
				step6 = paired.Any(x => (x.Value != null) && (x.Value.Port_Source_Power_Type == VIF.PowerType.Assured));

				// The tracking window opens only when step 5 or 6 will run, and the matching
				// Verify after step 7 uses the same condition.
				if (step5 | step6) PowerTracker.Start(ct, true, "Step5to7", new List<int>(new int[] { 0x521100, 0x521200, 0x521300, 0x522100, 0x522200, 0x522300, 0x620000 }));
			//step 5
				if (step5)
				{
					QDView.DisplayResults("Step 5");
					foreach (var gang in VIF.Gangs.Keys)
					{
						ct.ThrowIfCancellationRequested();
						// For each gang, the first paired entry in that gang is chosen as the port
						// to load.
						var p = GetPort(System.Convert.ToUInt16(paired.First(x => x.Value.Port_Source_Power_Gang == gang).Key));
						if (p != null)
						{
							voltages[p.PortIndex - 1][0] = 0m;
							voltages[p.PortIndex - 1][1] = 5m;
							p.Status.ContractExists = false;
							QMPort.SourceCapability PDO = null;
							// Unlike step 4, this uses the last Fixed entry in the port's own
							// SourceCaps. An empty list leaves PDO null, and the Type-C current is
							// used instead.
							if (p.SourceCaps.Count > 0) PDO = p.SourceCaps.FindLast(x => x.Type == QMPort.SourceCapability.PDO_Type.Fixed);
							if (PDO != null)
							{
								currI = System.Convert.ToDecimal(PDO.MaxCurrent);
								voltages[p.PortIndex - 1][1] = System.Convert.ToDecimal(PDO.Voltage);
							}
							else
							{
								currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
							}
							QDView.DisplayResults("Step 5, Port: " + p.PortIndex + " Voltage: " + (voltages[p.PortIndex - 1][1]).ToString());
							SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
							await Task.Delay(PDO == null ? 1000 : 3000);
							await EnableLoad(p.PortIndex);
						
							// Ramps up only; these ports stay loaded until step 7 ramps them down.
							for (int i = 1; i <= 4; i++)
							{
								ct.ThrowIfCancellationRequested();
								currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
								currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
								var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
								valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0x531000, 0x532000 })));
								retVal &= valCheck;
							}
							PDO = null;
						}
					}
				}
			//step 6 
				QDView.DisplayResults("Step 6");
				if (step6)
				{
					// Each paired port marked Assured is connected and loaded to its full current
					// in the same way as step 5, and it is also left loaded for step 7.
					foreach (var vp in paired.Where(x => (x.Value != null) && (x.Value.Port_Source_Power_Type == VIF.PowerType.Assured)))
					{
						var p = GetPort(System.Convert.ToUInt16(vp.Key));
						QDView.DisplayResults("Step 6, Port: " + p.PortIndex);
						voltages[p.PortIndex - 1][0] = 0m;
						voltages[p.PortIndex - 1][1] = 5m;
						p.Status.ContractExists = false;
						QMPort.SourceCapability PDO = null;
						if (p.SourceCaps.Count > 0) PDO = p.SourceCaps.FindLast(x => x.Type == QMPort.SourceCapability.PDO_Type.Fixed);
						if (PDO != null)
						{
							currI = System.Convert.ToDecimal(PDO.MaxCurrent);
							voltages[p.PortIndex - 1][1] = System.Convert.ToDecimal(PDO.Voltage);
						}
						else
						{
							currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
						}
						SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
						await Task.Delay(PDO == null ? 1000 : 3000);
						await EnableLoad(p.PortIndex);
						for (int i = 1; i <= 4; i++)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0x641000, 0x642000 })));
							retVal &= valCheck;
						}
						PDO = null;
					}
				}
			//step 7 
				QDView.DisplayResults("Step 7");
				// Covers every connected port, not only ports under test. It reads the measured
				// current and ramps down from it in quarters; for example, 2.0 A gives 1.5, 1.0,
				// 0.5 and 0.
				foreach (var p in AllPorts().Where(x => x.Status.Connected))
				{
					await GetPortStatus(p.PortIndex);
					currI = System.Convert.ToDecimal(p.Status.Current);
					QDView.DisplayResults("Step 6, Port: " + p.PortIndex + ", Current: " + currI.ToString());

					// Ports drawing 0.15 A or less skip the ramp, but they are still unloaded and
					// disconnected.
					if (currI > 0.15m)
					{
						for (int i = 3; i >= 0; i--)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0x710000, 0x720000 } )));
							retVal &= valCheck;
						}
					}

					await DisableLoad(p.PortIndex);
					SetVerified(await SetPortConnect(p.PortIndex, 0x00, true, 0));
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = 0.0m;
				}
				// Closes the step-5-to-7 window only if it was opened.
				if (step5 | step6)
				{ 
					powCheck = PowerTracker.Verify();
					retVal &= powCheck;
				}

				//Step 8 
				QDView.DisplayResults("Step 8");
				// Opens the window that covers steps 8 through 12; it is verified after step 12.
				PowerTracker.Start(ct, true, "step8to12", new List<int>(new int[] { 0xA31000, 0xA32000, 0xA33000, 0x911000, 0x912000, 0x913000 }));

				//set up typeA
				foreach (var vp in paired.Where(x => (x.Value != null) && (x.Value.Connector_Type == VIF.ConnectorType.TypeA)))
				{
					var p = GetPort(Convert.ToUInt16(vp.Key));
					if(p != null)
					{
						voltages[p.PortIndex - 1][0] = 0m;
						voltages[p.PortIndex - 1][1] = 5m;
						p.Status.ContractExists = false;
						currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
						SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
						QDView.DisplayResults("Step 8, Port: " + p.PortIndex);
						await EnableLoad(p.PortIndex);
						for (int i = 1; i <= 4; i++)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							SetVerified(await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i)));
						}
					}
				}


				//step 9  set up c conns.
				QDView.DisplayResults("Step 9");
				// First pass: every Type-C paired port gets the PD toggle with +4 and is connected
				// with a 1.5 s pause, so all of them are connected before any is loaded.
				foreach(var vp in paired.Where(x => (x.Value != null) && (x.Value.Connector_Type == VIF.ConnectorType.TypeC)))
				{
					var p = GetPort(Convert.ToUInt16(vp.Key));
					voltages[p.PortIndex - 1][0] = 0m;
					voltages[p.PortIndex - 1][1] = 5m;
					p.Status.ContractExists = false;
					QDView.DisplayResults("Step 9, Port: " + p.PortIndex + " Set Connect");
					ushort qmportnum;
					GetQMPortNum(p.PortIndex, out qmportnum);
					var qmportnumber = (ushort)((qmportnum - 1) & 3);   //send QuadraMAX port 0-3
					qmportnumber += 4;                                  //enable chipbassed PR swap.
					await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
					SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
					await Task.Delay(1500);
				}

				// paired is indexed by the 1-based PortIndex, while underTest is indexed by
				// PortIndex - 1.
				foreach(var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && paired[x.PortIndex].Connector_Type == VIF.ConnectorType.TypeC))
				{
					currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
					await EnableLoad(p.PortIndex);
					QDView.DisplayResults("Step 9, Port: " + p.PortIndex + " Load Port");
					for (int i = 1; i <= 4; i++)
					{
						ct.ThrowIfCancellationRequested();
						currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
						currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
						var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
						valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0x921000, 0x922000 } )));
						retVal &= valCheck;
					}
				}
				await Task.Delay(2000);

				var step10 = false;
				// Step 10 and step 11 run only if some paired entry supports USB PD.
				step10 = paired.Any(x => (x.Value != null) && (x.Value.USB_PD_Support));

				//step 10
				QDView.DisplayResults("Step 10");
				if (step10)
				{
					// For each PD port, it ramps down from the Type-C current, disconnects,
					// toggles PD support without the +4, reconnects, and after 3.5 s loads up to
					// the contract's maximum current.
					foreach (var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].USB_PD_Support)))
					{
						currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
						for (int i = 3; i >= 0; i--)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xA11000, 0xA12000 })));
							retVal &= valCheck;
						}
						QDView.DisplayResults("Step 10, Port: " + p.PortIndex + " Unload Port");
						await DisableLoad(p.PortIndex);
						SetVerified(await SetPortConnect(p.PortIndex, 0x00, true, 0));
						ushort qmportnum;
						GetQMPortNum(p.PortIndex, out qmportnum);
						var qmportnumber = (ushort)((qmportnum - 1) & 3);   //send QuadraMAX port 0-3
						await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
						voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
						voltages[p.PortIndex - 1][1] = 0m;
						p.Status.ContractExists = false;
						SetVerified(await SetPortConnect(p.PortIndex, 0x01, true, 0));
						QDView.DisplayResults("Step 10, Port: " + p.PortIndex + " Connect and wait 3s");
						await Task.Delay(3500);
						// CurrentPDO is refreshed here, and its voltage and max current become the
						// new expected values for this port.
						await GetCurrentPDO(p.PortIndex);

						voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
						voltages[p.PortIndex - 1][1] = System.Convert.ToDecimal(p.CurrentPDO.Voltage);
						// The contract current is rounded to 3 places before the quarter steps are
						// taken from it.
						currI = System.Convert.ToDecimal(Math.Round(p.CurrentPDO.MaxCurrent, 3, MidpointRounding.AwayFromZero));
						await EnableLoad(p.PortIndex);
						QDView.DisplayResults("Step 10, Port: " + p.PortIndex + " Load Port");
						for (int i = 1; i <= 4; i++)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
							valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xA41000, 0xA42000 })));
							retVal &= valCheck;
						}
					}


					await Task.Delay(2000);
				
					//step 11
					QDView.DisplayResults("Step 11");
					// For each gang, it picks the first port under test that supports PD, is
					// Shared, and belongs to that gang; gangs with no such port are skipped.
					foreach(var gang in VIF.Gangs.Keys.ToList())
					{
						var p = AllPorts().FirstOrDefault(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].USB_PD_Support) && (paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared) && (paired[x.PortIndex].Port_Source_Power_Gang == gang));
						if (p != null)
						{
							QDView.DisplayResults("Step 11, Port: " + p.PortIndex + ", unload port");
							await GetCurrentPDO(p.PortIndex);
							// The ramp-down starts from the current contract's maximum current.
							currI = System.Convert.ToDecimal(p.CurrentPDO.MaxCurrent);
							for (int i = 3; i >= 0; i--)
							{
								ct.ThrowIfCancellationRequested();
								currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
								currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
								var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
								valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xB11000, 0xB12000} )));
								retVal &= valCheck;
							}
							await DisableLoad(p.PortIndex);
							// Requests position 1 at half the first source capability's max
							// current, rounded to 3 places. For example, 3 A gives 1.5 A. The load
							// that follows ramps to that current at 5 V.
							double halfCurrent = Math.Round(p.SourceCaps[0].MaxCurrent / 2f, 3, MidpointRounding.AwayFromZero);
							SetVerified(await RequestPower(p.PortIndex, true, 1,
								 Convert.ToSingle(halfCurrent),
								 Convert.ToSingle(halfCurrent)));
							// Waits 3.5 s after the request before the new 5 V expectation is
							// recorded and the load ramps up.
							await Task.Delay(3500);
							currI = System.Convert.ToDecimal(halfCurrent);
							voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
							voltages[p.PortIndex - 1][1] = 5m;
							await EnableLoad(p.PortIndex);
							for (int i = 1; i <= 4; i++)
							{
								ct.ThrowIfCancellationRequested();
								currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
								currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
								var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
								valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xB41000, 0xB42000 })));
								retVal &= valCheck;
							}
						}
					}
					await Task.Delay(3500);
				}

				//Step 12
				QDView.DisplayResults("Step 12");
				// Shared ports are ramped down from their measured current with no 0.15 A
				// threshold, then disconnected.
				foreach (var p in AllPorts().Where(x => underTest[x.PortIndex-1] && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared))
				{
					await GetPortStatus(p.PortIndex);
					currI = System.Convert.ToDecimal(p.Status.Current);
					QDView.DisplayResults("Step 12, Port: " + p.PortIndex + ", Current = " + currI.ToString());
					for (int i = 3; i >= 0; i--)
					{
						ct.ThrowIfCancellationRequested();
						currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
						currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
						SetVerified(await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i)));
					}

					await DisableLoad(p.PortIndex);
					SetVerified(await SetPortConnect(p.PortIndex, 0x00, true, 0));
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = 0.0m;
				}
				// Closes the step-8-to-12 window and opens the last one, which is verified after
				// the power down.
				powCheck = PowerTracker.Verify();
				retVal &= powCheck;
				PowerTracker.Start(ct, true, "step13to15", new List<int>(new int[] { 0xE41000, 0xE42000, 0xE43000, 0xD11000, 0xD12000, 0xD13000 }));

				//step 13
				QDView.DisplayResults("Step 13");
				// Bit mask of ports to connect together: bit PortIndex - 1 is set for each port.
				// For example, ports 1 and 3 give 1 + 4 = 5.
				ushort portsToConnect = 0;
				foreach (var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].Connector_Type == VIF.ConnectorType.TypeC)))
				{
					voltages[p.PortIndex - 1][0] = 0m;
					voltages[p.PortIndex - 1][1] = 5m;
					p.Status.ContractExists = false;
					portsToConnect += Convert.ToUInt16(Math.Pow(2, p.PortIndex - 1));
					ushort qmportnum;
					GetQMPortNum(p.PortIndex, out qmportnum);
					var qmportnumber = (ushort)((qmportnum - 1) & 3);   //send QuadraMAX port 0-3
					qmportnumber += 4;                                  //enable chipbassed PR swap.
					await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
				}
				QDView.DisplayResults("Step 13: Connect Ports");
				// All Type-C ports under test are connected in one call, followed by a single 1.5
				// s wait.
				SetVerified(await SetPortsConnect(portsToConnect));
				await Task.Delay(1500);

				QDView.DisplayResults("Step 13: Load Power");
				foreach (var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].Connector_Type == VIF.ConnectorType.TypeC)))
				{
					// Loads use the Type-C current level read after connection.
					currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
					await EnableLoad(p.PortIndex);
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = 5m;
					for (int i = 1; i <= 4; i++)
					{
						ct.ThrowIfCancellationRequested();
						currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
						currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
						var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
						valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xD31000, 0xD32000 } )));
						retVal &= valCheck;
					}
				}

				await Task.Delay(2000);
			
				//step 14
				QDView.DisplayResults("Step 14");
				portsToConnect = 0;
				// PD ports are ramped down, disconnected and toggled one at a time, and the mask
				// collects them for one combined reconnect.
				foreach (var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].USB_PD_Support)))
				{
					currI = (p.Status.TypeCCurrent >= 2) ? 3.0m : ((p.Status.TypeCCurrent == 1) ? 1.5m : 0.9m);
					for (int i = 3; i >= 0; i--)
					{
						ct.ThrowIfCancellationRequested();
						currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
						currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
						var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
						valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xE12100, 0xE12200 } )));
						retVal &= valCheck;
					}
					await DisableLoad(p.PortIndex);
					QDView.DisplayResults("Step 14: Disconnect Port " + p.PortIndex);
					SetVerified(await SetPortConnect(p.PortIndex, 0x00, true, 0));
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = 0m;
					ushort qmportnum;
					GetQMPortNum(p.PortIndex, out qmportnum);
					var qmportnumber = (ushort)((qmportnum - 1) & 3);   //send QuadraMAX port 0-3
					await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, qmportnumber);
					voltages[p.PortIndex - 1][0] = 0m;
					voltages[p.PortIndex - 1][1] = 0m;
					p.Status.ContractExists = false;
					// Rebuilt mask for the PD reconnect, as in step 13.
					portsToConnect += Convert.ToUInt16(Math.Pow(2, p.PortIndex - 1));
				}

				QDView.DisplayResults("Step 14: Connect Ports");
				SetVerified(await SetPortsConnect(portsToConnect));
				// Waits 7 s after the combined connect before contracts are read.
				await Task.Delay(7000);

				QDView.DisplayResults("Step 14 : Load Enable Ports");
				// Reads each contract and enables every load before any port is ramped, so all
				// ports come up before loading starts.
				foreach(var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].USB_PD_Support)))
				{
					await GetCurrentPDO(p.PortIndex);
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = System.Convert.ToDecimal( p.CurrentPDO.Voltage);
					await EnableLoad(p.PortIndex);
				}

				QDView.DisplayResults("Step 14 : Load Ports");
				foreach (var p in AllPorts().Where(x => (underTest[x.PortIndex - 1]) && (paired[x.PortIndex].USB_PD_Support)))
				{
					// Each port is loaded up to the maximum current of its own contract.
					currI = System.Convert.ToDecimal(Math.Round(p.CurrentPDO.MaxCurrent, 3, MidpointRounding.AwayFromZero));
					for (int i = 1; i <= 4; i++)
					{
						ct.ThrowIfCancellationRequested();
						currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
						currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
						var key = await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i));
						valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(8, new List<int>(new int[] { 0xE61000, 0xE62000 })));
						retVal &= valCheck;
					}
				}
				await Task.Delay(2000);

				//power down all.
				QDView.DisplayResults("Power Down all");

				// Final teardown for every connected port: ramp down from the measured current
				// when above 0.15 A, then disable the load and disconnect.
				foreach (var p in AllPorts().Where(x => x.Status.Connected))
				{
					await GetPortStatus(p.PortIndex);
					currI = System.Convert.ToDecimal(p.Status.Current);
					QDView.DisplayResults("Port Down, Port: " + p.PortIndex + ", Current: " + currI.ToString());
					if (currI > 0.15m)
					{
						for (int i = 3; i >= 0; i--)
						{
							ct.ThrowIfCancellationRequested();
							currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
							currents[p.PortIndex - 1][1] = System.Convert.ToDecimal(Math.Round(currI * (0.25m * i), 3, MidpointRounding.AwayFromZero));
							SetVerified(await SetLoad(p.PortIndex, true, System.Convert.ToUInt16(currI * 25m * i)));
						}
					}
					await DisableLoad(p.PortIndex);
					SetVerified( await SetPortConnect(p.PortIndex, 0x00, true, 0));
					voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
					voltages[p.PortIndex - 1][1] = 0.0m;
				}
				// Closes the last tracking window.
				powCheck = PowerTracker.Verify();
				retVal &= powCheck;
			}

			catch (OperationCanceledException oce)
			{
				retVal = false;
				throw oce;
			}
			catch (Exception e)
			{
				// Any other exception is shown and makes the test fail, but it is not rethrown, so
				// the method returns false.
				QDView.DisplayException(e);
				retVal = false;
			}
			finally
			{
				// Runs on every exit, including the early VIF failure and cancellation, so the
				// result is always reported.
				TestResult(retVal);
			}

			return retVal;
		}
		}
	}
}
