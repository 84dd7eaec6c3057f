/*
 * Checks that BreezeLicense refuses the runtime licence both when no licence file exists and when
 * the file carries a signature not made for its text. Each test runs inside a temporary user-data
 * folder.
 */
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Client.Core;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these tests don't overlap on the
/// user-data folder.
/// </summary>
[Collection(nameof(UserDataFolder))]
public class LicenseTests
{
    [Fact]
    public void BreezeRuntimeLicense_IsRefusedWithoutALicenceFile()
    {
        using var userData = new WorkspaceSettingsTests.TemporaryUserDataFolder();
        // Confirms the folder starts without a licence file, so the refusal comes from its
        // absence.
        Assert.False(File.Exists(BreezePaths.LicenseFilePath));

        Assert.Throws<BreezeLicense.LicenseException>(() => new BreezeLicense().AssertBreezeRuntimeLicense());
    }

    [Fact]
    public void BreezeRuntimeLicense_IsRefusedForATamperedLicenceFile()
    {
        using var userData = new WorkspaceSettingsTests.TemporaryUserDataFolder();
        // The licence file's folder may not exist yet in the fresh user data.
        Directory.CreateDirectory(Path.GetDirectoryName(BreezePaths.LicenseFilePath)!);
        // A well-formed signature (DER: two 20-byte integers) that was not made for this text.
        var der = new sbyte[46];
        // The sequence length of 44 covers two integers of 2 header bytes plus 20 value bytes
        // each; with its own 2-byte header, the whole is 46 bytes.
        der[0] = 0x30; der[1] = 44; der[2] = 0x02; der[3] = 20; der[24] = 0x02; der[25] = 20;
        for (var i = 0; i < 20; i++)
        {
            der[4 + i] = (sbyte)(i + 1);
            der[26 + i] = (sbyte)(40 - i);
        }

        File.WriteAllText(BreezePaths.LicenseFilePath, string.Join("\n",
            "#### Jallavia License File ####",
            "Created\t2020-01-01",
            "Name\tSomeone",
            "Company\tTampered Ltd",
            "-----------------------------",
            "Library\tType\tExpires",
            "BREEZEAPI\tCOMMERCIAL\t2099-12-31",
            "Signature",
            RtRegisterKeyManager.ConvertKeyToText(der),
            "#### End ####"));

        Assert.Throws<BreezeLicense.LicenseException>(() => new BreezeLicense().AssertBreezeRuntimeLicense());
    }
}
