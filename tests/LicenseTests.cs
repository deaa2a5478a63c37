using NGBridge;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void LicenceEntryRefusesAKey()
        {
            var t = new LicenseTools();
            bool rightKey = true;
            Assert.False(t.LooksLikeLicense("John Doe\nABCD-EFGH-IJKL-MNOP", "ViEmu for Visual Studio"));
            Assert.False(t.EditBoxHasLicenseKey("John Doe\nABCD-EFGH-IJKL-MNOP", "ViEmu for Visual Studio", ref rightKey));
            Assert.False(rightKey);
            Assert.False(LicenseTools.LK_valid_license);
        }
    }
}
