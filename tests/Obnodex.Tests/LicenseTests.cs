/*
 * Exercises the licence singleton against a temporary folder. Each test instance creates its own
 * folder, points License.Instance at it in the constructor and deletes it in Dispose. The tests
 * check how application and user licence files are classed by their signature, how bad input to a
 * new licence request is rejected, and that a licence model survives a save and load through
 * JData.
 */
using System;
using System.IO;
using Jaldevan.Core.Data;
using Jaldevan.Core.License;
using Jaldevan.Core.License.Models;
using Xunit;
using License = Jaldevan.Core.License.License;

namespace Obnodex.Tests
{
    public class LicenseTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("obnodex-lic").FullName;

        public LicenseTests()
        {
            // License.Instance is shared, so each test reconfigures it to its own folder before
            // use.
            License.Instance.ConfigureInstance(_folder, ProductName.Obnodex, "1.0.0");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes a full Obnodex licence with a fixed three-byte key and the given signature. The
        /// tests pass null for a file that was never activated.
        /// </summary>
        private string WriteLicense(string name, byte[] signature)
        {
            var model = new LicenseModel();
            model.LicenseData.LicenseType = LicenseType.Full;
            model.LicenseData.ProductName = ProductName.Obnodex;
            model.LicenseData.LicenseKey = new byte[] { 1, 2, 3 };
            model.LicenseData.Signature = signature;
            var path = Path.Combine(_folder, name);
            model.SaveLicense(path);
            return path;
        }

        [Fact]
        public void AppFileCheckRefusesEveryLicenceWithoutTheMakersKey()
        {
            Assert.Equal(LicenseStatus.None, License.Instance.CheckAppFile());

            // Once a file with this name exists in the configured folder, CheckAppFile reports it;
            // with no signature it counts as not activated.
            WriteLicense("bt-Obnodex.lic", null);
            Assert.Equal(LicenseStatus.FileWithoutActivation, License.Instance.CheckAppFile());

            // A signature that the check rejects gives FileWithInvalidKey, and the same status is
            // kept in LicenseStatus.
            WriteLicense("bt-Obnodex.lic", new byte[256]);
            Assert.Equal(LicenseStatus.FileWithInvalidKey, License.Instance.CheckAppFile());
            Assert.Equal(LicenseStatus.FileWithInvalidKey, License.Instance.LicenseStatus);
        }

        [Fact]
        public void UserFileThatIsMissingOrNotALicenceIsRefused()
        {
            // An empty path is reported as FileNotFound, while a path to an absent file throws an
            // IOException.
            Assert.Equal(LicenseStatus.FileNotFound, License.Instance.CheckUserFile(""));
            Assert.ThrowsAny<IOException>(() => License.Instance.CheckUserFile(Path.Combine(_folder, "missing.lic")));

            var notALicence = Path.Combine(_folder, "notes.lic");
            File.WriteAllText(notALicence, "not a licence");
            Assert.ThrowsAny<Exception>(() => License.Instance.CheckUserFile(notALicence));

            // With the second argument set, a rejected user licence leaves the licence type at
            // None, and no application file appears in the folder.
            Assert.Equal(LicenseStatus.FileWithInvalidKey, License.Instance.CheckUserFile(WriteLicense("user.lic", new byte[256]), true));
            Assert.Equal(LicenseType.None, License.Instance.LicenseType);
            Assert.False(File.Exists(Path.Combine(_folder, "bt-Obnodex.lic")));
        }

        [Fact]
        public void NewLicenceRequestNeedsPathAndEmail()
        {
            // Each call breaks one precondition. An empty path or a null email gives
            // ArgumentNullException, and LicenseType.None gives ArgumentException.
            Assert.Throws<ArgumentNullException>(() => License.Instance.CreateNewLicenseAndSave("", "a@b.c", LicenseType.Evaluation, ProductName.Obnodex));
            Assert.Throws<ArgumentNullException>(() => License.Instance.CreateNewLicenseAndSave(Path.Combine(_folder, "r.req"), null, LicenseType.Evaluation, ProductName.Obnodex));
            Assert.Throws<ArgumentException>(() => License.Instance.CreateNewLicenseAndSave(Path.Combine(_folder, "r.req"), "a@b.c", LicenseType.None, ProductName.Obnodex));
        }

        [Fact]
        public void JDataSavesAndLoadsALicenceModel()
        {
            var model = new LicenseModel();
            model.CustomerData.Email = "user@example.org";
            model.LicenseData.LicenseKey = new byte[] { 9, 8, 7 };
            model.MachineData.Fingerprint = "ABC";
            var path = Path.Combine(_folder, "copy.json");

            model.SaveToFile(path);
            // LoadFromFile reads any version below 4 as a legacy run file, so a version-1
            // LicenseModel is read back through LoadFromByteArray.
            JData.LoadFromByteArray(File.ReadAllBytes(path), out LicenseModel loaded);

            // Comparing the JSON forms checks every serialised field at once, and the version
            // stays at 1.
            Assert.Equal(model.AsJson(), loaded.AsJson());
            Assert.Equal(1, loaded.VersionNumber);
        }
    }
}
