/*
 * Runs a staged load test on every port marked in underTest and returns true only if every
 * transition and load-change check passes and no exception occurs. Ports are first connected at 5
 * V. When vifUsed is set, non-Shared ports are connected up front and Shared ones one at a time
 * inside the main loop. Each source capability up to 20 V is then requested and loaded in 25%
 * steps up and back down, and each port found back at 5 V gets a Type-A/Type-C rated load. Next,
 * the port with the highest offered voltage is held at full load while the other non-Shared ports
 * are loaded beside it, and finally ports are hard reset, reconnected, loaded and released. Every
 * step shifts the previous expected value into slot [0] of the shared voltages and currents tables
 * and writes the new target to [1] before commanding the hardware, and each check result is ANDed
 * into retVal so testing continues after a failure.
 */
using static QuadDraw.QuadraMAX;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Depends on state reached without qualification (underTest, paired, vifUsed,
            /// vifPaired, prSwapRequired, testSourceCaps, voltages, currents, numPorts), all
            /// indexed by PortIndex - 1, so port indexes are 1-based.
            /// </summary>
            public static async Task<bool> Test_2_1(CancellationToken ct)
            {
                // Starts true and is only ever ANDed with check results or forced false by an
                // exception, so one failing check fails the whole test while the later steps still
                // run.
                bool retVal = true;
                bool valCheck = false;

                // This check sits before the try block, so cancelling here skips the finally
                // block: isolation is not touched and no result is reported.
                ct.ThrowIfCancellationRequested();

                // Prints the test banner, framed by blank and dashed lines, before any hardware is
                // touched.
                QDView.DisplayResults("",
                    false);
                QDView.DisplayResults(
                    "--------------------------------------------",
                    false);
                QDView.DisplayResults("TD SPT.1 Load Test",
                    false);
                QDView.DisplayResults(
                    "--------------------------------------------",
                    false);
                QDView.DisplayResults("",
                    false);

                // Marks that a port has had PD support toggled by a hard reset and still needs the
                // matching restore message. It is set and cleared around the 5 V load stage, and
                // set again in step 9 for the closing loop.
                bool pd_capable_flag = false;

                // Per-port load ceiling in amps for the favoured-port stage, indexed by PortIndex
                // - 1; the step-down pass reuses whatever value each port was given.
                float[] current;

                try
                {
                    // Starting from every port disconnected means the first connect below begins
                    // from 0 V, matching the zeroed voltages entries.
                    await DisconnectAllPorts();

                    // Static loads are set up before any port is brought up.
                    await SetupMaxStaticLoads(ct);

                    // Isolation switched on here is switched off again in the finally block when
                    // the same setting is set.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 1);

                    //Configuration Checks

                    //Check Port Assginments between VIF and status
                    foreach (QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1]).ToList())
                    {
                        // Clears both halves of each port's expected-voltage and expected-current
                        // pair so the first transition is measured from zero.
                        voltages[p.PortIndex - 1][0] = 0.00M;
                        voltages[p.PortIndex - 1][1] = 0.00M;

                        currents[p.PortIndex - 1][0] = 0.00M;
                        currents[p.PortIndex - 1][1] = 0.00M;
                    }

                    ushort key;

                    // With vifUsed set, only ports found in paired with a non-Shared power type
                    // are connected here, and ports missing from paired are skipped. Without it,
                    // every port under test is included.
                    foreach (QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1]
                        && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)).ToList())
                    {
                        ct.ThrowIfCancellationRequested();

                        // Expected transition for the connect: from 0 V up to the 5 V contract.
                        voltages[p.PortIndex - 1][0] = 0.00M;
                        voltages[p.PortIndex - 1][1] = 5.00M;

                        // Cleared before the connect so a contract flag left from earlier is not
                        // carried into this pass.
                        p.Status.ContractExists = false;

                        // The key returned by the connect is the one PosTransitionCheck checks,
                        // even when a power-role swap runs in between.
                        key = await SetPortConnect(p.PortIndex, 1, true, 1);
                        // Waits for a 5 V contract, then refreshes the port status that later
                        // blocks read (ContractExists, Voltage, TypeCCurrent).
                        await WaitForContract(p, 5.0f, ct, wait: 3500);
                        await GetPortStatus(p.PortIndex, false, false, false);

                        // Ports flagged in prSwapRequired get UFP orientation first, then the
                        // SetPowerRole Sink message to the unit returned by GetQMPortNum. Each of
                        // these steps is followed by WaitForInterrupts, and then a new 5 V
                        // contract is awaited.
                        if (prSwapRequired[p.PortIndex - 1])
                        {
                            // GetQMPortNum needs an out argument; only the QMIndex of the returned
                            // object is used here.
                            ushort dummy = 0;

                            await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                            await WaitForInterrupts(p, ct);
                            await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (int)QuadraMAX.LteCommands.SetPowerRole, (int)Power_Role.Sink);
                            await WaitForInterrupts(p, ct);
                            await WaitForContract(p, 5.0f, ct, wait: 3500);
                        }

                        // The pair's value is a list of five packed values built with shifts and
                        // ORs; each stage below passes its own list to its check.
                        valCheck = await PosTransitionCheck(key, p.PortIndex,
                            new KeyValuePair<int, List<int>>(1, new List<int>()
                            {
                                ((2 << 20) | (1 << 16)),
                                ((2 << 20) | (2 << 16)),
                                ((2 << 20) | (3 << 16)),
                                ((2 << 20) | (4 << 16)),
                                ((2 << 20) | (5 << 16))
                            }));

                        retVal &= valCheck;
                    }

                    //Check Port Assginments shared over VIF pair
                    QMPort px = null;
                    // This is the highest voltage offered by any port that has a contract and is
                    // not Shared. It is used below to choose the favoured port.
                    float maxVoltage = 0;

                    // Main per-port loop over every port, including ones not under test. Each
                    // block below tests underTest itself, while the DisableLoad near the end runs
                    // for every port.
                    foreach (QMPort port in AllPorts())
                    {
                        // Shared ports only qualify when vifUsed is set. Each is connected inside
                        // this loop and disconnected at the end of the same pass, so the next
                        // Shared port is tested on its own.
                        if (underTest[port.PortIndex - 1] && (vifUsed ? paired.ContainsKey(port.PortIndex) && paired[port.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared : false))
                        {
                            ct.ThrowIfCancellationRequested();

                            // Same connect, optional role swap and transition check as the
                            // non-Shared ports above.
                            voltages[port.PortIndex - 1][0] = 0.00M;
                            voltages[port.PortIndex - 1][1] = 5.00M;

                            port.Status.ContractExists = false;

                            key = await SetPortConnect(port.PortIndex, 1, true, 1);
                            await WaitForContract(port, 5.0f, ct, wait: 3500);
                            await GetPortStatus(port.PortIndex, false, false, false);

                            if (prSwapRequired[port.PortIndex - 1])
                            {
                                ushort dummy = 0;

                                await SetTypeCConfig(port.PortIndex, (int)Port_Orientation.UFP);
                                await WaitForInterrupts(port, ct);
                                await SendGeneralMessage(GetQMPortNum(port.PortIndex, out dummy).QMIndex, (int)QuadraMAX.LteCommands.SetPowerRole, (int)Power_Role.Sink);
                                await WaitForInterrupts(port, ct);
                                await WaitForContract(port, 5.0f, ct, wait: 3500);
                            }

                            valCheck = await PosTransitionCheck(key, port.PortIndex,
                            new KeyValuePair<int, List<int>>(1, new List<int>()
                            {
                                ((2 << 20) | (1 << 16)),
                                ((2 << 20) | (2 << 16)),
                                ((2 << 20) | (3 << 16)),
                                ((2 << 20) | (4 << 16)),
                                ((2 << 20) | (5 << 16))
                            }));

                            retVal &= valCheck;
                        }

                        // Only non-Shared ports with a contract and at least one source capability
                        // feed maxVoltage; for example, ports offering up to 15 V and 20 V leave
                        // it at 20.
                        if (underTest[port.PortIndex - 1] && port.Status.ContractExists && testSourceCaps[port.PortIndex - 1].Count > 0
                            && (vifUsed ? paired.ContainsKey(port.PortIndex) && paired[port.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true))
                        {
                            float tempMax = testSourceCaps[port.PortIndex - 1].Max(y => y.Voltage);
                            if (maxVoltage < tempMax)
                                maxVoltage = tempMax;
                        }

                        // Walks the port's source capabilities, skipping 0 V entries and anything
                        // above 20 V; each remaining entry is requested and then loaded.
                        if (underTest[port.PortIndex - 1] && port.Status.ContractExists)
                        {
                            foreach (var c in testSourceCaps[port.PortIndex - 1].Where(x => x.Voltage > 0 && x.Voltage <= 20))
                            {
                                ct.ThrowIfCancellationRequested();

                                // The 5 V entry is not requested; only its load steps run, at
                                // whatever contract the port holds at that point.
                                if (c.Voltage != 5)
                                {
                                    // Both current entries are zeroed because the previous
                                    // capability's down-steps ended at zero load.
                                    voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                    voltages[port.PortIndex - 1][1] = Convert.ToDecimal(c.Voltage);
                                    currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1] = 0.00M;

                                    // PDO positions are 1-based, so the capability's list index
                                    // plus one is requested, asking for its full MaxCurrent.
                                    key = await RequestPower(port.PortIndex, true,
                                        testSourceCaps[port.PortIndex - 1].IndexOf(c) + 1,
                                        c.MaxCurrent, c.MaxCurrent, true);

                                    valCheck = await PosTransitionCheck(key, port.PortIndex,
                                        new KeyValuePair<int, List<int>>(1, new List<int>()
                                        {
                                            ((50 << 16) | (17 << 8)),
                                            ((50 << 16) | (18 << 8)),
                                            ((50 << 16) | (19 << 8)),
                                            ((50 << 16) | (20 << 8)),
                                            ((50 << 16) | (21 << 8))
                                        }));

                                    retVal &= valCheck;
                                }

                                await EnableLoad(port.PortIndex, false);

                                // Steps the constant-current load to 25%, 50%, 75% and 100% of
                                // MaxCurrent. SetLoad takes MaxCurrent * 25 * i, the same fraction
                                // in hundredths of an ampere: for 3.0 A it sends 75, 150, 225 and
                                // 300 while currents records 0.75, 1.5, 2.25 and 3.0.
                                for (int i = 1; i <= 4; i++)
                                {
                                    ct.ThrowIfCancellationRequested();

                                    currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                    currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                    key = await SetLoad(port.PortIndex, true,
                                        Convert.ToUInt16(c.MaxCurrent * 25 * i),
                                        0x00, 0x00, false, mode: SetLoadModes.CC);

                                    valCheck = await LoadChangeCheck(key, port.PortIndex,
                                        new KeyValuePair<int, List<int>>(1, new List<int>()
                                        {
                                            ((50 << 16) | (33 << 8)),
                                            ((50 << 16) | (34 << 8))
                                        }));

                                    retVal &= valCheck;
                                }

                                // Full load is held for 3 s before stepping down; the up-steps
                                // have no delay between them.
                                await Task.Delay(3000);

                                // Reverse pass at 75%, 50%, 25% and then 0%, so the capability
                                // ends unloaded before the next voltage change.
                                for (int i = 3; i >= 0; i--)
                                {
                                    ct.ThrowIfCancellationRequested();

                                    currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                    currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                    key = await SetLoad(port.PortIndex, true,
                                        Convert.ToUInt16(c.MaxCurrent * 25 * i),
                                        0x00, 0x00, false, mode: SetLoadModes.CC);

                                    valCheck = await LoadChangeCheck(key, port.PortIndex,
                                        new KeyValuePair<int, List<int>>(1, new List<int>()
                                        {
                                            ((50 << 16) | (33 << 8)),
                                            ((50 << 16) | (34 << 8))
                                        }));

                                    retVal &= valCheck;
                                }
                            }

                            // After all capabilities, the port is returned to PDO 1 with zero
                            // requested current. This request goes only through SetVerified, not a
                            // check ANDed into retVal.
                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                            voltages[port.PortIndex - 1][1] = 5.00M;


                            SetVerified(await RequestPower(port.PortIndex, true, 1, 0, 0, true));
                        }

                        // Short pause, then a status refresh, so the 5 V test below reads the
                        // port's voltage after the return to PDO 1.
                        await Task.Delay(2);
                        await GetPortStatus(port.PortIndex, false, false, false);

                        // Runs for any port under test now reading about 5 V, with or without a PD
                        // contract; ports that hold a contract are hard reset before the load
                        // steps.
                        if (underTest[port.PortIndex - 1] && VoltageRange(port.Status.Voltage, 5.0f))
                        {
                            // per PD compliance, there needs to be a hard reset so that the source cap list can be refreshed (prevents a missed message when the 5V cap comes down a second time)
                            // QM40 source cap list is dynamic, and is generated with a hard reset.

                            if (port.Status.ContractExists)
                            {
                                // Remembers that PD support was toggled on this port so the
                                // matching restore runs after the load steps.
                                pd_capable_flag = true;

                                key = await SetPortConnect(port.PortIndex, 0, true, 0);
                                SetVerified(key); // port should not have a contract after this..

                                // need to be able to set the power role again, but QM60's do not have the interrupts to handle the TRY.SNK state, so we need to hard reset
                                ushort qmport;

                                GetQMPortNum(port.PortIndex, out qmport);

                                // For qmport 3 this gives (2 & 0x03) + 0x04 = 6; the restore after
                                // the load steps sends 2, the same value without 0x04.
                                ushort _params = (ushort)(((qmport - 1) & 0x03) + 0x04); // setting up params for hardreset, with sel for PortSelect
                                                                                         // qmport is getting 1 added to it internally, but since we subtract 1 before the & 0x03, we need to count for that

                                await SendGeneralMessage(port.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, _params);
                                // Reconnects after the toggle so the port supplies 5 V again for
                                // the load steps.
                                key = await SetPortConnect(port.PortIndex, 1, true, 0);
                                SetVerified(key);
                            }

                            //Test Load response for 5V fixed voltage port
                            /*
                                Load of up to 900mA for Type-A
                                Load of up to 900mA for Type-C
                                Load of up to 1.5A for Type-C
                                Load of up to 3A for Type-C

                                Stepwise currents of 25%, hold for 3 seconds, next current step
                                Stepwise currents of 25%, hold for 3 seconds, follow previous steps in reverse order
                            */

                            ct.ThrowIfCancellationRequested();


                            //DISABLE LOAD
                            await EnableLoad(port.PortIndex, false);


                            // Kept when the selected setting matches none of the cases below.
                            float maxLoad = 0.9f;

                            // With UseTypeACustomLoad off, the Default case gives 1.5 A when
                            // TypeCCurrent is 1 and 0.9 A otherwise. With it on, the per-port
                            // custom choice gives 0.5, 0.9 or 1.5 A.
                            switch (Properties.Settings.Default.UseTypeACustomLoad ? GetTypeACustomLoadForPort(port.PortIndex) : (int)TypeA_Loads.Default)
                            {
                                case (int)TypeA_Loads.Default:
                                    maxLoad = (port.Status.TypeCCurrent == 1) ? 1.5f : 0.9f;
                                    break;
                                case (int)TypeA_Loads._500mA:
                                    maxLoad = 0.5f;
                                    break;
                                case (int)TypeA_Loads._900mA:
                                    maxLoad = 0.9f;
                                    break;
                                case (int)TypeA_Loads._1p5A:
                                    maxLoad = 1.5f;
                                    break;
                            }

                            // A TypeCCurrent of 2 or more overrides any Type-A choice, so a port
                            // with a 500 mA custom setting that reports that level is still loaded
                            // at 3.0 A.
                            maxLoad = (port.Status.TypeCCurrent >= 2) ? 3.0f : maxLoad;

                            for (int i = 1; i <= 4; i++)
                            {
                                ct.ThrowIfCancellationRequested();

                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(maxLoad * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                // Same quarter steps as the capability loop; with maxLoad 3.0 the
                                // values sent are 75, 150, 225 and 300.
                                key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(maxLoad * 25 * i), 0, 0, false, mode: SetLoadModes.CC);

                                valCheck = await LoadChangeCheck(key, port.PortIndex,
                                    new KeyValuePair<int, List<int>>(1, new List<int>()
                                    {
                                        ((49 << 16) | (16 << 8)),
                                        ((49 << 16) | (32 << 8))
                                    }));

                                retVal &= valCheck;
                            }

                            // Same 3 s hold at full load before the reverse steps.
                            await Task.Delay(3000);

                            for (int i = 3; i >= 0; i--)
                            {
                                ct.ThrowIfCancellationRequested();

                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(maxLoad * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(maxLoad * 25 * i), 0, 0, false, mode: SetLoadModes.CC);

                                valCheck = await LoadChangeCheck(key, port.PortIndex,
                                    new KeyValuePair<int, List<int>>(1, new List<int>()
                                    {
                                        ((49 << 16) | (16 << 8)),
                                        ((49 << 16) | (32 << 8))
                                    }));

                                retVal &= valCheck;
                            }

                            // Undoes the PD toggle made before the load steps: disconnect, send
                            // the message without the 0x04 bit, reconnect and wait for a new
                            // contract.
                            if (pd_capable_flag)
                            {
                                pd_capable_flag = false;

                                // send hardreset to port
                                key = await SetPortConnect(port.PortIndex, 0, true, 0);
                                SetVerified(key); // port should not have a contract after this..

                                // need to be able to set the power role again, but QM60's do not have the interrupts to handle the TRY.SNK state, so we need to hard reset
                                ushort qmport;

                                GetQMPortNum(port.PortIndex, out qmport);

                                ushort _params = (ushort)(((qmport - 1) & 0x03)); // setting up params for hardreset
                                                                                  // qmport is getting 1 added to it internally, but since we subtract 1 before the & 0x03, we need to count for that

                                await SendGeneralMessage(port.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, _params);
                                key = await SetPortConnect(port.PortIndex, 1, true, 0);
                                SetVerified(key);

                                await WaitForContract(port.PortIndex);
                            }
                        }

                        // Status is re-read so the contract test below sees the result of any hard
                        // reset and reconnect made in this pass.
                        await GetPortStatus(port.PortIndex, false, false, false);

                        // Ports that still hold a contract go back to PDO 1 at the full current of
                        // the first capability; testSourceCaps for the port must have at least one
                        // entry here.
                        if (underTest[port.PortIndex - 1] && port.Status.ContractExists)
                        {
                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                            voltages[port.PortIndex - 1][1] = 5.00M;


                            currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1] = 0.00M;

                            // request source capabilities of 5V w/ max current of per ERDA
                            key = await RequestPower(port.PortIndex, true, 1, testSourceCaps[port.PortIndex - 1][0].MaxCurrent, testSourceCaps[port.PortIndex - 1][0].MaxCurrent, true);
                            SetVerified(key);
                        }

                        // Runs for every port at the end of its pass, whether under test or not.
                        await DisableLoad(port.PortIndex, false);

                        // Shared ports are dropped to 0 V and disconnected, which keeps only one
                        // Shared port connected at a time.
                        if (underTest[port.PortIndex - 1] && (vifUsed ? paired.ContainsKey(port.PortIndex) && paired[port.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared : false))
                        {
                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                            voltages[port.PortIndex - 1][1] = 0.00M;

                            key = await SetPortConnect(port.PortIndex, 0, true, 0);
                            SetVerified(key);
                        }
                    }

                    // find the favored port (the port with the highest max voltage and is not shared)
                    px = AllPorts().FirstOrDefault(x => underTest[x.PortIndex - 1] && x.Status.ContractExists && testSourceCaps[x.PortIndex - 1].Count > 0 && testSourceCaps[x.PortIndex - 1].Max(y => y.Voltage) == maxVoltage && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true));

                    // px is the first port in AllPorts order that is under test, holds a contract,
                    // is non-Shared when vifUsed is set, and whose highest capability equals
                    // maxVoltage. If none qualifies, the favoured-port stage is skipped.
                    if (px != null)
                    {
                        // One slot per port, all starting at zero.
                        current = new float[numPorts];
                        // Source capabilities are requested again before the favoured port's list
                        // is walked.
                        await GetSourceCapabilities(px.PortIndex, false);

                        // For each capability of px above 0 V and up to 20 V: request it, load px
                        // to 100%, bring every other non-Shared port to its own load beside it,
                        // then step all of them down and disable px's load before the next
                        // capability.
                        foreach (var c in testSourceCaps[px.PortIndex - 1].Where(x => x.Voltage > 0 && x.Voltage <= 20))
                        {
                            ct.ThrowIfCancellationRequested();

                            if (c.Voltage != 5)
                            {
                                voltages[px.PortIndex - 1][0] = voltages[px.PortIndex - 1][1];
                                voltages[px.PortIndex - 1][1] = Convert.ToDecimal(c.Voltage);
                                currents[px.PortIndex - 1][0] = currents[px.PortIndex - 1][1] = 0.00M;

                                // As in the per-port loop, the 1-based PDO position is the list
                                // index plus one, requested at full MaxCurrent.
                                key = await RequestPower(px.PortIndex, true,
                                    testSourceCaps[px.PortIndex - 1].IndexOf(c) + 1,
                                    c.MaxCurrent, c.MaxCurrent, true);

                                valCheck = await PosTransitionCheck(key, px.PortIndex,
                                    new KeyValuePair<int, List<int>>(1, new List<int>()
                                {
                                    ((65 << 16) | (33 << 8)),
                                    ((65 << 16) | (34 << 8)),
                                    ((65 << 16) | (35 << 8)),
                                    ((65 << 16) | (36 << 8)),
                                    ((65 << 16) | (37 << 8))
                                }));

                                retVal &= valCheck;
                            }

                            // px stays at 100% of this capability while the other ports are loaded
                            // and released.
                            await EnableLoad(px.PortIndex, false);

                            //Test #3
                            for (int i = 1; i <= 4; i++)
                            {
                                ct.ThrowIfCancellationRequested();

                                currents[px.PortIndex - 1][0] = currents[px.PortIndex - 1][1];
                                currents[px.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                key = await SetLoad(px.PortIndex, true,
                                    Convert.ToUInt16(c.MaxCurrent * 25 * i),
                                    0x00, 0x00, false, mode: SetLoadModes.CC);

                                valCheck = await LoadChangeCheck(key, px.PortIndex,
                                    new KeyValuePair<int, List<int>>(1, new List<int>()
                                    {
                                        ((65 << 16) | (65 << 8)),
                                        ((65 << 16) | (66 << 8))
                                    }));

                                retVal &= valCheck;
                            }

                            // handling all other ports
                            foreach (var py in AllPorts().Where(x => underTest[x.PortIndex - 1] && !x.Equals(px) && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)))
                            {
                                ct.ThrowIfCancellationRequested();

                                // Ports with a contract are loaded at a capability no higher than
                                // px's present voltage; ports without one get a Type-A/Type-C
                                // rated load.
                                if (py.Status.ContractExists)
                                {
                                    // Each contract port's capabilities are requested again every
                                    // time px moves to a new capability.
                                    await GetSourceCapabilities(py.PortIndex, false);
                                    // Takes the last entry in list order with 0 < voltage <= px's
                                    // voltage; for px at 15 V and py offering 5, 9 and 20 V it
                                    // picks 9 V. With no such entry, py_c is null and the port
                                    // gets no load in this pass.
                                    QuadraMAX.QMPort.SourceCapability py_c = testSourceCaps[py.PortIndex - 1].LastOrDefault(x => x.Voltage <= c.Voltage && x.Voltage > 0);

                                    if (py_c != null)
                                    {
                                        // Recorded so the step-down pass uses the same ceiling.
                                        current[py.PortIndex - 1] = py_c.MaxCurrent;

                                        // As for px, a 5 V entry is not requested again.
                                        if (py_c.Voltage != 5)
                                        {
                                            voltages[py.PortIndex - 1][0] = voltages[py.PortIndex - 1][1];
                                            voltages[py.PortIndex - 1][1] = Convert.ToDecimal(py_c.Voltage);

                                            key = await RequestPower(py.PortIndex, true,
                                                testSourceCaps[py.PortIndex - 1].IndexOf(py_c) + 1,
                                                py_c.MaxCurrent, py_c.MaxCurrent, true);

                                            valCheck = await PosTransitionCheck(key, py.PortIndex,
                                                new KeyValuePair<int, List<int>>(1, new List<int>()
                                                {
                                                    ((66 << 16) | (17 << 8) | (49)),
                                                    ((66 << 16) | (17 << 8) | (50)),
                                                    ((66 << 16) | (17 << 8) | (51)),
                                                    ((66 << 16) | (17 << 8) | (52)),
                                                    ((66 << 16) | (17 << 8) | (53))
                                                }));

                                            retVal &= valCheck;
                                        }

                                        await EnableLoad(py.PortIndex, false);

                                        //Test #4
                                        for (int i = 0; i < 4; i++)
                                        {
                                            ct.ThrowIfCancellationRequested();

                                            currents[py.PortIndex - 1][0] = currents[py.PortIndex - 1][1];
                                            // i runs from 0 to 3 here, so i + 1 gives the same 25%
                                            // to 100% steps as the other loops.
                                            currents[py.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(py_c.MaxCurrent * (0.25 * (i + 1)), 3, MidpointRounding.AwayFromZero));


                                            key = await SetLoad(py.PortIndex, true,
                                                Convert.ToUInt16(py_c.MaxCurrent * 25 * (i + 1)),
                                                0x00, 0x00, false, mode: SetLoadModes.CC);

                                            valCheck = await LoadChangeCheck(key, py.PortIndex,
                                                new KeyValuePair<int, List<int>>(1, new List<int>()
                                                {
                                                    ((66 << 16) | (17 << 8) | (81)),
                                                    ((66 << 16) | (17 << 8) | (82))
                                                }));

                                            retVal &= valCheck;
                                        }
                                    }
                                }
                                else
                                {
                                    // handling ports that do not have a PD contract
                                    ct.ThrowIfCancellationRequested();

                                    // Same selection as the 5 V stage: Default gives 1.5 A for
                                    // TypeCCurrent 1 and 0.9 A otherwise, and a custom setting
                                    // picks 0.5, 0.9 or 1.5 A.
                                    float typeALoad = 0.9f;
                                    switch (Properties.Settings.Default.UseTypeACustomLoad ? GetTypeACustomLoadForPort(py.PortIndex) : (int)TypeA_Loads.Default)
                                    {
                                        case (int)TypeA_Loads.Default:
                                            typeALoad = (py.Status.TypeCCurrent == 1) ? 1.5f : 0.9f;
                                            break;
                                        case (int)TypeA_Loads._500mA:
                                            typeALoad = 0.5f;
                                            break;
                                        case (int)TypeA_Loads._900mA:
                                            typeALoad = 0.9f;
                                            break;
                                        case (int)TypeA_Loads._1p5A:
                                            typeALoad = 1.5f;
                                            break;
                                    }

                                    // A TypeCCurrent above 1 replaces the Type-A value with 3.0 A;
                                    // the result is kept in current for the step-down pass.
                                    current[py.PortIndex - 1] = Convert.ToSingle((py.Status.TypeCCurrent > 1) ? 3.0f : typeALoad);

                                    await EnableLoad(py.PortIndex, false);

                                    //Test #5
                                    for (int i = 1; i <= 4; i++)
                                    {
                                        ct.ThrowIfCancellationRequested();

                                        currents[py.PortIndex - 1][0] = currents[py.PortIndex - 1][1];
                                        currents[py.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(current[py.PortIndex - 1] * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                        key = await SetLoad(py.PortIndex, true,
                                            Convert.ToUInt16(current[py.PortIndex - 1] * 25 * i),
                                            0x00, 0x00, false, mode: SetLoadModes.CC);

                                        valCheck = await LoadChangeCheck(key, py.PortIndex,
                                            new KeyValuePair<int, List<int>>(1, new List<int>()
                                            {
                                                ((66 << 16) | (33 << 8) | (16)),
                                                ((66 << 16) | (33 << 8) | (32))
                                            }));

                                        retVal &= valCheck;
                                    }
                                }
                            }

                            // Test #7
                            // Step down the load over time for all ports
                            foreach (var py in AllPorts().Where(x => underTest[x.PortIndex - 1] && !x.Equals(px) && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)))
                            {
                                // Each other port steps from 75% to 0% of the ceiling stored in
                                // current and is disabled before the next port starts, while px
                                // stays at full load.
                                for (int i = 3; i >= 0; i--)
                                {
                                    ct.ThrowIfCancellationRequested();

                                    currents[py.PortIndex - 1][0] = currents[py.PortIndex - 1][1];
                                    // A port whose py_c was null uses the value left from an
                                    // earlier capability, or 0 if none was ever set.
                                    currents[py.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(current[py.PortIndex - 1] * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                    key = await SetLoad(py.PortIndex, true,
                                        Convert.ToUInt16(current[py.PortIndex - 1] * 25 * i),
                                        0x00, 0x00, false, mode: SetLoadModes.CC);

                                    valCheck = await LoadChangeCheck(key, py.PortIndex,
                                        new KeyValuePair<int, List<int>>(1, new List<int>()
                                        {
                                            ((67 << 16) | (33 << 8)),
                                            ((67 << 16) | (34 << 8)),
                                        }));

                                    retVal &= valCheck;

                                    /* Expected Results
                                        Port 1 VIF Reduced a     IPort 1 = ( VPort 1 * IPort 1 ) / 5V as soon as port enters Current Swap 
                                            - THIS PORT LOSES
                                        Port 2 VIF Increased 
                                            - Negotiate the Favored Port, and have the loser lose a proportional amount of the current.
                                     Port 2 May experience PPA, if Port 1 negotiates a higher current. Value will be near Port 1 current                                             
                                    */
                                }

                                // Disabling each port right after its step-down leaves px as the
                                // only loaded port before its own step-down.
                                await DisableLoad(py.PortIndex, false);
                            }

                            //Step down load for main briefly, but never back down..
                            for (int i = 3; i >= 0; i--)
                            {
                                ct.ThrowIfCancellationRequested();

                                // px steps down only after every other port has released its load.
                                currents[px.PortIndex - 1][0] = currents[px.PortIndex - 1][1];
                                currents[px.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                                key = await SetLoad(px.PortIndex, true, Convert.ToUInt16(c.MaxCurrent * 25 * i), 0x00, 0x00, false, mode: SetLoadModes.CC);

                                valCheck = await LoadChangeCheck(key, px.PortIndex,
                                new KeyValuePair<int, List<int>>(1, new List<int>()
                                {
                                    ((68 << 16) | (33 << 8)),
                                    ((68 << 16) | (34 << 8))
                                }));

                                retVal &= valCheck;
                            }

                            //Test Step #8
                            await DisableLoad(px.PortIndex, false);
                        }
                    }

                    //Step #9
                    //Test Departing Voltage
                    float maxCurrent = 0.9f;
                    // Step 9 selects ports differently from the earlier stages: with vifPaired
                    // set, only paired ports of type Assured; otherwise every port under test. The
                    // loops that follow in this stage use the same filter.
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifPaired ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Assured : true)))
                    {
                        // Only ports holding a contract are disconnected and sent the PD toggle
                        // with the 0x04 bit; the others are left as they are.
                        if (p.Status.ContractExists)
                        {
                            voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                            voltages[p.PortIndex - 1][1] = 0.00M;

                            pd_capable_flag = true;

                            key = await SetPortConnect(p.PortIndex, 0, true, 0);
                            SetVerified(key); // port should not have a contract after this..

                            // need to be able to set the power role again, but QM60's do not have the interrupts to handle the TRY.SNK state, so we need to hard reset
                            ushort qmport;

                            GetQMPortNum(p.PortIndex, out qmport);

                            // qmport 1 gives (0 & 0x03) + 0x04 = 4, and the closing loop later
                            // sends 0 for the same port.
                            ushort _params = (ushort)(((qmport - 1) & 0x03) + 0x04); // setting up params for hardreset, with sel for PortSelect
                                                                                     // qmport is getting 1 added to it internally, but since we subtract 1 before the & 0x03, we need to count for that

                            await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, _params);
                        }
                    }

                    //Step #10, Global Discharge (Depart the voltage), check for voltage on the ports.
                    //Step #11, Proper Termination (hopefully those do not override the global setting)
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifPaired ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Assured : true)))
                    {
                        // Every selected port is reconnected and expected back at 5 V, whether or
                        // not it had a contract.
                        voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                        voltages[p.PortIndex - 1][1] = 5.00M;

                        key = await SetPortConnect(p.PortIndex, 1, true, 0);
                        SetVerified(key);
                        // One second of settling before the status read, which supplies the
                        // TypeCCurrent used to size the load below.
                        await Task.Delay(1000);
                        await GetPortStatus(p.PortIndex, false, false, false);
                    }

                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifPaired ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Assured : true)))
                    {
                        ct.ThrowIfCancellationRequested();

                        await EnableLoad(p.PortIndex, false);

                        // Each port is loaded at the Type-C current it advertised after the
                        // reconnect above.
                        maxCurrent = (p.Status.TypeCCurrent == 2) ? 3.0f : (p.Status.TypeCCurrent == 1) ? 1.5f : 0.9f;

                        // The custom Type-A choice applies only when TypeCCurrent is neither 1 nor
                        // 2. A port at TypeCCurrent 1 with a 500 mA custom setting gets 1.5 A
                        // here, whereas in the 5 V stage above the custom value wins unless
                        // TypeCCurrent is 2 or more.
                        if (maxCurrent == 0.9f)
                            switch (Properties.Settings.Default.UseTypeACustomLoad ? GetTypeACustomLoadForPort(p.PortIndex) : (int)TypeA_Loads.Default)
                            {
                                case (int)TypeA_Loads.Default:
                                    maxCurrent = 0.9f;
                                    break;
                                case (int)TypeA_Loads._500mA:
                                    maxCurrent = 0.5f;
                                    break;
                                case (int)TypeA_Loads._900mA:
                                    maxCurrent = 0.9f;
                                    break;
                                case (int)TypeA_Loads._1p5A:
                                    maxCurrent = 1.5f;
                                    break;
                            }

                        // Load rises in quarter steps; every selected port is brought up before
                        // any of them is stepped down in the next loop.
                        for (int i = 1; i <= 4; i++)
                        {
                            ct.ThrowIfCancellationRequested();

                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(maxCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                            key = await SetLoad(p.PortIndex, true,
                                Convert.ToUInt16(maxCurrent * 25 * i),
                                0x00, 0x00, false, mode: SetLoadModes.CC);

                            valCheck = await LoadChangeCheck(key, p.PortIndex,
                                new KeyValuePair<int, List<int>>(1, new List<int>()
                                {
                                    ((97 << 16) | (33 << 8)),
                                    ((97 << 16) | (34 << 8))
                                }));

                            retVal &= valCheck;
                        }
                    }

                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifPaired ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Assured : true)))
                    {
                        ct.ThrowIfCancellationRequested();

                        // The step-down starts from the measured current, not the computed target;
                        // a reading of 2.8 A gives 2.1, 1.4, 0.7 and 0 A.
                        await GetPortStatus(p.PortIndex, false, false, false);
                        float currCurrent = p.Status.Current;

                        for (int i = 3; i >= 0; i--)
                        {
                            ct.ThrowIfCancellationRequested();

                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(currCurrent * (0.25 * i), 3, MidpointRounding.AwayFromZero));

                            key = await SetLoad(p.PortIndex, true, Convert.ToUInt16(currCurrent * 25 * i), 0x00, 0x00, false, mode: SetLoadModes.CC);

                            // These steps go only through SetVerified, not LoadChangeCheck, so
                            // they do not change retVal.
                            SetVerified(key);
                        }

                        await DisableLoad(p.PortIndex, false);
                    }

                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifPaired ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type == VIF.PowerType.Assured : true)))
                    {
                        // Final disconnect of each selected port, followed by the PD restore when
                        // the flag is set.
                        key = await SetPortConnect(p.PortIndex, 0, true, 0);
                        SetVerified(key);


                        // The flag is set when any port was hard reset above, so every port in
                        // this loop sends the closing hard reset.
                        if (pd_capable_flag)
                        {
                            // send hardreset to port

                            // need to be able to set the power role again, but QM60's do not have the interrupts to handle the TRY.SNK state, so we need to hard reset
                            ushort qmport;

                            GetQMPortNum(p.PortIndex, out qmport);

                            ushort _params = (ushort)(((qmport - 1) & 0x03)); // setting up params for hardreset
                                                                              // qmport is getting 1 added to it internally, but since we subtract 1 before the & 0x03, we need to count for that

                            await SendGeneralMessage(p.ParentQM.QMIndex, (ushort)GeneralMessages.TogglePDSupported, _params);
                        }
                    }
                }
                catch (OperationCanceledException oce)
                {
                    // Cancellation marks the test failed and rethrows. The finally block still
                    // runs as the exception leaves, so isolation is released and TestResult
                    // reports false.
                    retVal = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    // Any other exception is shown and turned into a failure without being
                    // rethrown, so the method returns false.
                    QDView.DisplayException(e);
                    retVal = false;
                }
                finally
                {
                    // Releases the isolation switched on at the start, whether the test passed,
                    // failed or was cancelled inside the try block.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 0);

                    // Reports the final result after isolation is released.
                    TestResult(retVal);
                }

                return retVal;
            }
        }
    }
}
