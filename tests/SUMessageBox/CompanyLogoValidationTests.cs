using System.IO;
using Utils;
using Xunit;

namespace Program.Tests.SUMessageBox
{
    // SUMessageBox.exe is WPF, which Mono lacks: only the logo checks made before the image is decoded run here.
    public class CompanyLogoValidationTests
    {
        [Fact]
        public void RefusesALogoThatIsMissingEmptyTooLargeOrNotAnImageFile()
        {
            string folder = ProgramStart.NewFolder();
            string empty = Path.Combine(folder, "companylogo.png");
            File.WriteAllBytes(empty, new byte[0]);
            string tooLarge = Path.Combine(folder, "large.png");
            File.WriteAllBytes(tooLarge, new byte[5 * 1024 * 1024 + 1]);
            string text = Path.Combine(folder, "companylogo.txt");
            File.WriteAllText(text, "logo");

            Assert.False(CompanyLogoValidation.Instance.ValidateCompanyLogo(Path.Combine(folder, "missing.png")));
            Assert.False(CompanyLogoValidation.Instance.ValidateCompanyLogo(empty));
            Assert.False(CompanyLogoValidation.Instance.ValidateCompanyLogo(tooLarge));
            Assert.False(CompanyLogoValidation.Instance.ValidateCompanyLogo(text));
        }
    }
}
