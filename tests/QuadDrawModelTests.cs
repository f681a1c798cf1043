/*
 * Builds raw unit replies by hand with BitConverter and Encoding.ASCII, passes them to the
 * QuadraMAX model classes and checks the decoded values. Each case traces one byte or bit layout
 * to the numbers the model must give, including the scale factors and the fields it must ignore.
 * Two cases construct QMPort with null and then drive only its parsing methods. The tests share no
 * state, so they can run in any order.
 */
using System;
using System.Linq;
using System.Text;
using QuadDraw;
using Xunit;

/// <summary>
/// The instrument model's own rules: how QuadDraw reads the unit's time, samples, PDOs, status and
/// info (the layouts in QuadraMAX.Model.cs / QMPort.Model.cs).
/// </summary>
public class QuadDrawModelTests
{
    /// <summary>
    /// Ten-byte time record with the microsecond count as a 64-bit value at offset 2; bytes 0 and 1
    /// stay zero.
    /// </summary>
    private static byte[] TimeBytes(ulong microseconds)
    {
        byte[] ts = new byte[10];
        BitConverter.GetBytes(microseconds).CopyTo(ts, 2);
        return ts;
    }

    [Fact]
    public void TimeStampReadsTheUnitsMicrosecondsAndFormatsThem()
    {
        var t = new QuadraMAX.TimeStamp(TimeBytes(3723004005));

        Assert.Equal("01:02:03.004,005", t.ToString("hh:mm:ss.ms,us"));
        Assert.Equal("01:02:03:004:005", t.ToString("hh:mm:ss:ms:us"));
        Assert.Equal(3723.004005, t.ToDouble(), 9);
        Assert.Equal(t.ToString("hh:mm:ss.ms,us"), new QuadraMAX.TimeStamp(1, 2, 3, 4, 5).ToString("hh:mm:ss.ms,us"));
    }

    [Fact]
    public void AddUSecondsGivesANewLaterTimeThatSortsAsText()
    {
        var start = new QuadraMAX.TimeStamp(0, 0, 9, 999, 500);
        // 9.999500 s plus 20000 µs carries into the seconds field and gives 10.019500 s.
        var later = start.AddUSeconds(20000);

        Assert.Equal("00:00:09.999,500", start.ToString("hh:mm:ss.ms,us"));
        Assert.Equal("00:00:10.019,500", later.ToString("hh:mm:ss.ms,us"));
        // The fields are zero-padded, so ordinal text order follows time order.
        Assert.True(string.CompareOrdinal(start.ToString("hh:mm:ss.ms,us"), later.ToString("hh:mm:ss.ms,us")) < 0);
    }

    [Fact]
    public void ADCPointGivesPortVoltsThenAmpsFromItsOwnCopy()
    {
        ushort[] raw = { 5000, 9010, 0, 20000, 3000, 1500, 0, 250 };
        // The indexer is 1-based and gives raw[i-1] / 1000, so 9010 at raw[1] reads as 9.01 at
        // index 2.
        var point = new QuadraMAX.ADCPoint(null, raw, new QuadraMAX.TimeStamp(0, 0, 0, 0, 0), 0);
        // Changing the caller's array after construction must leave index 1 at 5.0, which shows
        // that the point keeps its own copy.
        raw[0] = 0;

        Assert.Equal(5.0, point[1], 6);
        Assert.Equal(9.01, point[2], 6);
        Assert.Equal(20.0, point[4], 6);
        Assert.Equal(3.0, point[5], 6);
        Assert.Equal(0.25, point[8], 6);
    }

    [Fact]
    public void FixedPdoGivesVoltageAndCurrent()
    {
        // 9 V (180 x 50 mV), 3 A (300 x 10 mA)
        var sc = new QuadraMAX.QMPort.SourceCapability(BitConverter.GetBytes((180u << 10) | 300u));

        Assert.Equal(QuadraMAX.QMPort.SourceCapability.PDO_Type.Fixed, sc.Type);
        Assert.Equal(9f, sc.Voltage);
        Assert.Equal(3f, sc.MaxCurrent);
        // The top bits are zero, so the PDO is Fixed, and a fixed PDO reports -1 for MinVoltage.
        Assert.Equal(-1f, sc.MinVoltage);
    }

    [Fact]
    public void PpsApdoGivesItsRangeCurrentAndPowerLimit()
    {
        // 3.3-11 V (x 100 mV), 3 A (60 x 50 mA), power limited (bit 27)
        uint pdo = 0xC0000000u | (1u << 27) | (110u << 17) | (33u << 8) | 60u;
        // The top two bits set mark an augmented PDO, with zero in the next two bits for PPS: 33
        // and 110 in steps of 100 mV give 3.3 V to 11 V.
        var sc = new QuadraMAX.QMPort.SourceCapability(BitConverter.GetBytes(pdo));

        Assert.Equal(QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS, sc.Type);
        Assert.Equal(3.3f, sc.MinVoltage);
        Assert.Equal(11f, sc.MaxVoltage);
        Assert.Equal(3f, sc.MaxCurrent);
        Assert.True(sc.PowerLimited);
        // Raw hands back the four PDO bytes exactly as they were given.
        Assert.Equal(BitConverter.GetBytes(pdo), sc.Raw);
    }

    [Fact]
    public void VifPdoMatchesTheSamePdoFromTheUnit()
    {
        // VIF units: fixed voltage x 50 mV, current x 10 mA; PPS voltages x 100 mV, current x 50 mA
        var vifFixed = new QuadraMAX.QMPort.SourceCapability("0", "", "100", "300");
        var vifPps = new QuadraMAX.QMPort.SourceCapability("3", "33", "59", "60");
        var vifAvs = new QuadraMAX.QMPort.SourceCapability("3", "300", "225", "SPR AVS");
        var unitPps = new QuadraMAX.QMPort.SourceCapability(BitConverter.GetBytes(0xC0000000u | (59u << 17) | (33u << 8) | 60u));

        Assert.Equal(5f, vifFixed.Voltage);
        Assert.Equal(3f, vifFixed.MaxCurrent);
        // The VIF text "3", "33", "59", "60" must encode to the same 32-bit PDO as the unit's
        // 3.3–5.9 V, 3 A PPS entry.
        Assert.Equal(unitPps.Raw, vifPps.Raw);
        Assert.Equal(QuadraMAX.QMPort.SourceCapability.PDO_Type.AVS_SPR, vifAvs.Type);
        // "300" and "225" read as 3 A and 2.25 A for the two voltage bands.
        Assert.Equal(3f, vifAvs.Current9Vto15V);
        Assert.Equal(2.25f, vifAvs.Current15Vto20V);
    }

    [Fact]
    public void UpdateSourceCapabilitiesTakesOnlyTheReturnedPdos()
    {
        var port = new QuadraMAX.QMPort(null);
        byte[] reply = new byte[32];
        reply[2] = 3;
        BitConverter.GetBytes((100u << 10) | 300u).CopyTo(reply, 4);
        BitConverter.GetBytes((180u << 10) | 300u).CopyTo(reply, 8);
        BitConverter.GetBytes((300u << 10) | 225u).CopyTo(reply, 12);

        // reply[2] says three PDOs and a third sits at offset 12, yet a length of 12 keeps only
        // the two at offsets 4 and 8.
        port.UpdateSourceCapabilities(12, reply);

        Assert.Equal(new[] { 5f, 9f }, port.SourceCaps.Select(x => x.Voltage).ToArray());
    }

    [Fact]
    public void PortStatusUpdateReadsTheFortyBytes()
    {
        var port = new QuadraMAX.QMPort(null);
        byte[] s = new byte[40];
        BitConverter.GetBytes((ushort)20012).CopyTo(s, 12);  // mV
        BitConverter.GetBytes((short)-1500).CopyTo(s, 14);   // mA
        s[21] = (byte)QuadraMAX.QMPort.AttachedCode.DFP;
        s[22] = 2;
        // 0x05 sets bits 0 and 2, which the asserts read as connected and contract; load-enabled
        // must stay false.
        s[23] = 0x05;                                        // connected, contract
        BitConverter.GetBytes((ushort)65).CopyTo(s, 26);     // W

        port.Status.Update(s);

        // 20012 and -1500 are scaled by 1/1000, so the current keeps its sign.
        Assert.Equal(20.012f, port.Status.Voltage, 3);
        Assert.Equal(-1.5f, port.Status.Current, 3);
        Assert.Equal(65, port.Status.PDP);
        Assert.True(port.Status.Connected);
        Assert.True(port.Status.ContractExists);
        Assert.False(port.Status.LoadEnabled);
        Assert.Equal(QuadraMAX.QMPort.AttachedCode.DFP, port.Status.AttachState);
        Assert.Equal(2, port.Status.TypeCCurrent);
    }

    [Fact]
    public void SystemInfoReadsSerialHardwareAndBothFirmwareVersions()
    {
        byte[] info = new byte[44];
        Encoding.ASCII.GetBytes("QM00123").CopyTo(info, 0);
        Encoding.ASCII.GetBytes("C").CopyTo(info, 16);
        info[24] = 2; info[25] = 7; info[27] = (byte)'T'; info[28] = (byte)'S';
        // Firmware versions are two bytes, major then minor, printed in decimal without padding,
        // so 3 and 12 give "3.12".
        info[34] = 3; info[35] = 12;

        var si = new QuadraMAX.SystemInfo(info);

        Assert.Equal("QM00123", si.SerialNumber);
        Assert.Equal("C", si.HardwareVersion);
        Assert.Equal("2.7", si.SystemFirmware.ToVersionString());
        Assert.Equal("3.12", si.P1Firmware.ToVersionString());
    }
}
