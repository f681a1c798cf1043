using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static QuadDraw.QuadraMAX;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Type-A load per port, as kept in SrcTestTypeALoadDict.
            /// </summary>
            public enum TypeA_Loads
            {
                Default = 0,    // 1.5 A when the port advertises 1.5 A, else 0.9 A
                _500mA = 1,
                _900mA = 2,
                _1p5A = 3,
            }

            /// <summary>
            /// Type-C configuration that makes the product under test the UFP.
            /// </summary>
            public enum Port_Orientation
            {
                UFP = 1,
            }

            /// <summary>
            /// Parameter of the power role swap general message (QuadraMAX.GeneralMessages.SendPRSwap).
            /// </summary>
            public enum Power_Role
            {
                Sink = 4,
            }

            /// <summary>
            /// Puts the most load the source offers on a port that was connected before the tests
            /// started: the highest power fixed PDO at its maximum current, or the Type-C current
            /// without PD, so a shared-capacity product keeps that load while other ports are tested.
            /// </summary>
            private static async Task MaximizeStaticLoad(QMPort p, CancellationToken ct, bool connect)
            {
                if (connect)
                {
                    await SetPortConnect(p.PortIndex, 1);
                    await WaitForContract(p, 5, ct);
                }
                ct.ThrowIfCancellationRequested();
                await GetSourceCapabilities(p.PortIndex);
                QMPort.SourceCapability max = p.SourceCaps.Where(x => x.Type == QMPort.SourceCapability.PDO_Type.Fixed).OrderBy(x => x.Voltage * x.MaxCurrent).LastOrDefault();
                float current = (p.Status.TypeCCurrent >= 2) ? 3.0f : ((p.Status.TypeCCurrent == 1) ? 1.5f : 0.9f);
                if (p.Status.ContractExists && max != null)
                {
                    current = max.MaxCurrent;
                    await RequestPower(p.PortIndex, false, p.SourceCaps.IndexOf(max) + 1, current, current);
                    await WaitForContract(p, max.Voltage, ct);
                }
                await EnableLoad(p.PortIndex, false);
                await SetLoad(p.PortIndex, false, Convert.ToUInt16(current * 100));
            }
        }
    }

    /// <summary>
    /// Fail numbers of the tests (XXYYZZ nibble paths, see QMController.PrintFailure); each must
    /// have its entry in QMController.SourceTests.FailMessages.
    /// </summary>
    public static class Log
    {
        public static class Failures
        {
            public enum SPT_4
            {
                GiveBack_SourceCapsSetVoltageIncorrect = 0x310000,
                GiveBack_AfterProceedNothingHappened = 0x330000,
                GiveBack_WaitRxFailure = 0x410000,
                GiveBack_GotoMinReceiveProblem = 0x420000,
                GiveBack_PsRdyNotReceived = 0x610000,
                GiveBack_NoSourceCaps = 0x620000,
                GiveBack_MaxCapContractNotEstablished = 0x800000,
                GiveBack_ReturnTPTRxAccept = 0xD10000,
                GiveBack_ReqSourceCapsNotReceived = 0xD20000,
                GiveBack_ReqSourceCaps = 0xD20000,
            }
        }
    }
}
