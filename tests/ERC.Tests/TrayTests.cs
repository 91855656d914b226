using Core;
using GaltaZo;
using Xunit;

namespace ERC.Tests
{
    public class TrayTests
    {
        [Theory]
        [InlineData(DnsRunState.FailOpen, DnsRunState.Encrypted, "icon_ERC_ProtectedEncrypted")]
        [InlineData(DnsRunState.Protected, DnsRunState.FailOpen, "icon_ERC_ProtectedUnencrypted")]
        [InlineData(DnsRunState.FailOpen, DnsRunState.BehindVA, "icon_ERC_UnProtectedUnEncrypted")]
        public void TrayIconFollowsTheStatus(DnsRunState dns4, DnsRunState dns6, string icon)
        {
            var parameters = new Parameters { log = new Logging("tray", TestDirs.Make(), true) };
            using (var form = new ERCInterface(parameters))
            {
                Assert.Equal("icon_ERC_NoConnection", form.TrayIconName);
                form.ApplyStatus(new ErcStatusData { dns4State = dns4, dns6State = dns6, deviceID = "d1", orgID = "o1" });
                Assert.Equal(icon, form.TrayIconName);
                Assert.NotNull(form.Icon);
                form.ApplyStatus(null);
                Assert.Equal("icon_ERC_NoConnection", form.TrayIconName);
            }
        }
    }
}
