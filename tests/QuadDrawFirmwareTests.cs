using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuadDraw;
using QuadDraw.Source.FWManagement;
using Xunit;

/// <summary>
/// The instrument's firmware update, against the instrument stand-in (stubs/winusb), and how the
/// system MCU's DFU update reads a DfuSe file.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawFirmwareTests
{
    /// <summary>
    /// A unit with older firmware than the shipped versions file is brought to it: devices checked,
    /// CCG1 written from the .cyacd, the system MCU by DFU; found again, it reports the new
    /// versions, and with those no update is offered.
    /// </summary>
    [Fact]
    public async Task OlderUnitIsUpdatedToTheShippedVersionsAndThenOfferedNothing()
    {
        string dir = Path.Combine(Path.GetTempPath(), "QuadDrawFirmwareTests");
        Directory.CreateDirectory(dir);
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "firmware"))) repo = Path.GetDirectoryName(repo);
        foreach (string f in Directory.GetFiles(Path.Combine(repo, "stubs", "firmware"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(dir, "sim.txt"), "instrument QMFW0001 fw=2.0 pdfw=1.6\n");
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", Path.Combine(dir, "sim.txt"));
        // The setting is joined to CommonApplicationData: climb out of it to the test folder.
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string pathBefore = QuadDraw.Properties.Settings.Default.FirmwareVersionsPath;
        QuadDraw.Properties.Settings.Default.FirmwareVersionsPath = string.Concat(Enumerable.Repeat("/..", common.Count(c => c == '/'))) + dir + "/FirmwareVersions.xml";
        Version stBefore = QMController.storedFirmwareST, ccg1Before = QMController.storedFirmwareCCG1;
        QMController.storedFirmwareST = QMController.storedFirmwareCCG1 = null;
        try
        {
            using (new UnpumpedMainWindows())
            {
                // as the program starts: the versions file is read, then the instruments found
                QMController.InitializeClass();
                Assert.Equal(new[] { "2.1", "1.7" }, new[] { QMController.storedFirmwareST.ToString(), QMController.storedFirmwareCCG1.ToString() });
                QuadraMAX qm = QMController.AllQMs().Single();
                await QMController.Initialize(qm.QMIndex);
                await QMController.GetInfo(qm.QMIndex, false);
                Assert.Equal(new[] { "2.0", "1.6" }, new[] { qm.SysInfo.SystemFirmware.ToVersionString(), qm.SysInfo.P1Firmware.ToVersionString() });

                AutoUpdateFirmware.StartFirmwareUpdate(qm, new Version("2.0"), new Version("1.6"));
                var watch = Stopwatch.StartNew();
                while (AutoUpdateFirmware.IsUpdating() && watch.ElapsedMilliseconds < 120000) await Task.Delay(100);
                qm = QMController.AllQMs().Single();
                Assert.Equal(new[] { QMController.storedFirmwareST.ToString(), QMController.storedFirmwareCCG1.ToString() },
                    new[] { qm.SysInfo.SystemFirmware.ToVersionString(), qm.SysInfo.P1Firmware.ToVersionString() });

                // Asking would block on the main window; with the versions met nothing is asked or started.
                QMController.ClearFirmwareUpdateCheckCount();
                Task check = Task.Run(() => QMController.CheckForFirmwareUpdates(true));
                Assert.Same(check, await Task.WhenAny(check, Task.Delay(5000)));
                Assert.False(AutoUpdateFirmware.IsUpdating());
            }
        }
        finally
        {
            QMController.storedFirmwareST = stBefore;
            QMController.storedFirmwareCCG1 = ccg1Before;
            QuadDraw.Properties.Settings.Default.FirmwareVersionsPath = pathBefore;
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            Directory.Delete(dir, true);
        }
    }

    private static uint DfuCrc(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return crc;
    }

    /// <summary>
    /// A DfuSe file of one target (alternate setting alt) holding image at 0x08000000, for
    /// vendor 0x2887, product 0x0061, version 2.1; damage flips one image byte after the CRC is made.
    /// </summary>
    private static string DfuFile(byte[] image, byte alt = 0, bool damage = false)
    {
        byte[] target = Encoding.ASCII.GetBytes("Target").Concat(new[] { alt }).Concat(BitConverter.GetBytes(1)).Concat(new byte[255])
            .Concat(BitConverter.GetBytes(8 + image.Length)).Concat(BitConverter.GetBytes(1))
            .Concat(BitConverter.GetBytes(0x08000000)).Concat(BitConverter.GetBytes(image.Length)).Concat(image).ToArray();
        byte[] body = Encoding.ASCII.GetBytes("DfuSe").Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(11 + target.Length)).Concat(new byte[] { 1 })
            .Concat(target).Concat(new byte[] { 0x01, 0x02, 0x61, 0x00, 0x87, 0x28, 0x1A, 0x01 })
            .Concat(Encoding.ASCII.GetBytes("UFD")).Concat(new byte[] { 16 }).ToArray();
        byte[] file = body.Concat(BitConverter.GetBytes(DfuCrc(body))).ToArray();
        if (damage) file[11 + 274 + 8 + 0x20] ^= 1;
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, file);
        return path;
    }

    [Fact]
    public void DfuFileGivesVendorProductAndVersionFromItsSuffix()
    {
        string path = DfuFile(Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
        try
        {
            ushort vid, pid, version;
            Assert.True(new ST_FirmwareUpdate().ParseDFU_File(path, out vid, out pid, out version));
            Assert.Equal(new[] { 0x2887, 0x0061, 0x0201 }, new int[] { vid, pid, version });
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(0, true)]   // a byte changed after the CRC was made
    [InlineData(1, false)]  // nothing for internal flash (alternate setting 0) to write
    public void DamagedDfuFileOrOneWithoutFlashImageIsRefused(byte alt, bool damage)
    {
        string path = DfuFile(new byte[64], alt, damage);
        try
        {
            ushort vid, pid, version;
            Assert.False(new ST_FirmwareUpdate().ParseDFU_File(path, out vid, out pid, out version));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
