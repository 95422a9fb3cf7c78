using PeldaRel.Services;
using PeldaRel.Views;
using Xunit;

namespace PeldaRel.Tests
{
    public class VpnServerViewModelTests
    {
        [Theory]
        [InlineData("Sweden", "🇸🇪")]
        [InlineData("DE 2 · CDN", "🇩🇪")]
        public void LocationGetsItsOwnCountrysFlag(string name, string flag)
        {
            var row = new VpnServerViewModel(new VpnServer { Name = name, Host = "127.0.0.1", Port = 443 }, false, -1);
            Assert.Equal(flag, row.Emoji);
        }
    }
}
