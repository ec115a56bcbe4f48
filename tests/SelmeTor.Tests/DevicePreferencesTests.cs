/*
 * Checks that DevicePreferences.RingtonePath persists through the current user's registry. The
 * last write wins, and a missing key or a null write reads back as an empty string.
 */
using Microsoft.Win32;
using Xunit;

namespace SelmeTor.Tests
{
    // Built for net48 and run on Mono, whose registry stands in for Windows' on Linux.
    public class DevicePreferencesTests
    {
        [Fact]
        public void RemembersTheLastRingtonePath()
        {
            DevicePreferences.RingtonePath = @"C:\Sounds\ring1.wav";
            Assert.Equal(@"C:\Sounds\ring1.wav", DevicePreferences.RingtonePath);
            // The second write replaces the first; Windows and Unix style paths both come back
            // verbatim.
            DevicePreferences.RingtonePath = "/home/user/ring2.ogg";
            Assert.Equal("/home/user/ring2.ogg", DevicePreferences.RingtonePath);
        }

        [Fact]
        public void AbsentOrNullRingtonePathReadsEmpty()
        {
            // Removes the application's whole subkey so the getter finds no value; the flag keeps
            // this from failing when the subkey is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Landaro\SelmeTor", throwOnMissingSubKey: false);
            Assert.Equal("", DevicePreferences.RingtonePath);

            DevicePreferences.RingtonePath = "ring.wav";
            // null! passes null past nullable checks to exercise that path.
            DevicePreferences.RingtonePath = null!;
            Assert.Equal("", DevicePreferences.RingtonePath);
        }
    }
}
