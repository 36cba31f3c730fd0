/*
 * Uses the board's TPM class in two object lifetimes. The first clears the TPM, writes a serial
 * number and a production date under an authorization code and makes an ECC key. A second object
 * created after the first is disposed must read the same values back and sign with that key.
 */
using System.Text;
using SolbeLor.Embedded.BoardHelper;
using Xunit;

namespace SolbeLor.Tests.EmbeddedHelper;

/// <summary>
/// Runs on the software TPM of stubs/Tpm2Lib, whose state BoardFolders puts in a temp folder.
/// </summary>
public class TpmBode500Tests
{
    [Fact]
    public void SerialAndProductionDateOutliveTheProgramAndTheDeviceKeySigns()
    {
        var authorizationCode = Encoding.ASCII.GetBytes("production");
        using (var boardInit = new TpmBode500())
        {
            boardInit.ClearTpm();
            Assert.Equal(string.Empty, boardInit.ReadSerial());

            boardInit.ClearAndWriteSerial = true;
            // A seven-character serial is refused and a six-character one accepted.
            Assert.False(boardInit.SetSerialNumberData("1234567"));
            Assert.True(boardInit.SetSerialNumberData("654321"));
            Assert.True(boardInit.ReadWriteSerial(authorizationCode));
            boardInit.WriteProductionDate("2024-01-31", authorizationCode);
            boardInit.GenerateEccKey();
        }

        using var tpm = new TpmBode500();
        Assert.Equal("654321", tpm.ReadSerial());
        Assert.Equal("2024-01-31", tpm.ReadProductionDate());

        var data = Encoding.UTF8.GetBytes("challenge");
        var signature = tpm.CreateSignatureFromData(data);
        Assert.True(tpm.VerifySignatureOverData(data, signature));
        // Changing one byte of the data must make the same signature fail.
        data[0]++;
        Assert.False(tpm.VerifySignatureOverData(data, signature));
    }
}
