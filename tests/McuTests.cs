/*
 * Runs mx-mcuupgrade-ctl against the mcu state entry to cover reading the version, writing an
 * image and restarting, and the error paths. Each test starts from a state folder holding the
 * DEMO-1000 upgrade profile, which the program reads from its current folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>mx-mcuupgrade-ctl (007) over MxMFULibrary (002) against the MCU stand-in.</summary>
    public class McuTests
    {
        // The program reads its profile from the current folder, which StubState.Run makes the state folder.
        static StubState NewState()
        {
            var s = new StubState();
            s.CopyFromBin("MxMFUProfile/MxMFUProfile[DEMO-1000].json");
            return s;
        }

        [Fact]
        public void VersionIsReadFromTheMcu()
        {
            using (var s = NewState())
            {
                s["mcu"] = "version=V3.1.4.159\n";
                Assert.Contains("MCU Firmware version is: V3.1.4.159", s.Run("mx-mcuupgrade-ctl", "-v").Out);
            }
        }

        [Fact]
        public void UpgradeSendsTheImageFrom8192AndRestarts()
        {
            using (var s = NewState())
            {
                // (byte)(i * 7) keeps only the low 8 bits, giving a varied pattern, so a shifted
                // or reordered write would not match.
                byte[] file = Enumerable.Range(0, 8192 + 300).Select(i => (byte)(i * 7)).ToArray();
                // The version sits at offset 8192, the first byte of the part the program sends,
                // and is what the restarted MCU reports.
                System.Text.Encoding.ASCII.GetBytes("V2.0.0.042").CopyTo(file, 8192);
                File.WriteAllBytes(Path.Combine(s.Dir, "fw.bin"), file);

                string output = s.Run("mx-mcuupgrade-ctl", "-f fw.bin").Out;

                Assert.Contains("Firmware Erase Done", output);
                Assert.Contains("Update: 3/3", output);
                Assert.Contains("MCU Firmware Upgrade Success", output);
                Assert.Contains("MCU Firmware version is: V2.0.0.042", output);
                byte[] image = File.ReadAllBytes(Path.Combine(s.Dir, "mcu.image"));
                // Only the 300 bytes from offset 8192 on reach the MCU, padded with 84 bytes of
                // 0xFF to 384. That is three 128-byte blocks, which matches Update: 3/3.
                Assert.Equal(file.Skip(8192).Concat(Enumerable.Repeat((byte)0xFF, 84)), image);
                // The upgrade ends by asking for a restart after a delay of 3, which is recorded
                // in the shutdown entry.
                Assert.Contains("action=restart", s["shutdown"]);
                Assert.Contains("delay=3", s["shutdown"]);
            }
        }

        [Fact]
        public void MissingFileNoArgumentsAndAbsentModule()
        {
            using (var s = NewState())
            {
                Assert.Contains("[ERROR] File is not exist", s.Run("mx-mcuupgrade-ctl", "-f none.bin").Out);
                // A missing file must fail before anything is written to the MCU image.
                Assert.Null(s["mcu.image"]);
                Assert.Contains("mx-mcuupgrade-ctl -f <FileName>", s.Run("mx-mcuupgrade-ctl", "").Out);
                s["gpio/1280"] = "8";
                string output = s.Run("mx-mcuupgrade-ctl", "-v").Out;
                Assert.Contains("This model does not support this function", output);
                // The output has no version text at all, which shows the module check comes before
                // any MCU read.
                Assert.DoesNotContain("version", output);
            }
        }
    }
}
