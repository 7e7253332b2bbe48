using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class PasswordSecretTests
{
    private static readonly PasswordSecret Secret = PasswordSecret.Create("correct horse");

    [Fact]
    public void VerifyAcceptsOnlyTheRightPassword()
    {
        Assert.True(Secret.Verify("correct horse"));
        Assert.False(Secret.Verify("wrong horse"));
    }

    [Fact]
    public void VerifyProofAcceptsOnlyAProofOfTheRightPasswordForThatNonce()
    {
        var nonce = PasswordSecret.CreateNonce();

        Assert.True(Secret.VerifyProof(nonce, PasswordSecret.CreateProof("correct horse", Secret.Salt, Secret.Iterations, nonce)));
        Assert.False(Secret.VerifyProof(nonce, PasswordSecret.CreateProof("wrong horse", Secret.Salt, Secret.Iterations, nonce)));
        Assert.False(Secret.VerifyProof("", PasswordSecret.CreateProof("correct horse", Secret.Salt, Secret.Iterations, nonce)));
        Assert.False(Secret.VerifyProof(nonce, ""));
        Assert.False(Secret.VerifyProof("not base64!", "also not base64!"));
    }
}
