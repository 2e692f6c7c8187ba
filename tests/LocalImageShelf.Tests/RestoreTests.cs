// Restoring an encrypted positive prompt with a 32-byte key file: the clear text goes to the
// ledger only, and a wrong key, a changed tag or a changed image is refused.
using System.Security.Cryptography;

public class RestoreTests
{
    [Fact]
    public void RestoreWritesTheClearTextToTheLedgerOnly()
    {
        var dir = Fixtures.Folder();
        var key = RandomNumberGenerator.GetBytes(32);
        var keyPath = Path.Combine(dir, "key.bin"); File.WriteAllBytes(keyPath, key);
        var wrongPath = Path.Combine(dir, "wrong.bin"); File.WriteAllBytes(wrongPath, RandomNumberGenerator.GetBytes(32));
        var clear = "ローカル復元テスト🌙, " + new string('x', 150);
        var cipher = Fixtures.Encrypt(key, clear);
        var png = Fixtures.Png(Path.Combine(dir, "muse.png"), true, ("tEXt", "prompt", Fixtures.CipherGraph("MuseDecryptText", "ciphertext_b64", cipher)));
        var bytes = File.ReadAllBytes(png);
        var file = new FileInfo(png);
        long ticks = file.LastWriteTimeUtc.Ticks, size = file.Length;

        Assert.Throws<CryptographicException>(() => LocalPromptRestore.Restore(png, wrongPath, ticks, size));
        Assert.Throws<IOException>(() => LocalPromptRestore.Restore(png, keyPath, ticks + 1, size));
        Assert.Null(PromptCollection.Read(png));

        Assert.True(LocalPromptRestore.Restore(png, keyPath, ticks, size));
        var after = PromptInfo.Read(png);
        Assert.Equal(clear, after.Positive);
        Assert.Equal(clear, after.Prompts[0]);
        Assert.DoesNotContain(clear, after.OriginalPrompts);
        Assert.Equal(["41"], after.Seeds);
        Assert.Equal(bytes, File.ReadAllBytes(png));
        var row = PromptCollection.Read(png)!;
        Assert.Equal(clear, row["Positive"]!.GetValue<string>());
        Assert.Equal(cipher, row["ciphertext_b64"]!.GetValue<string>());
        Assert.False(LocalPromptRestore.Restore(png, keyPath, ticks, size));

        var tampered = Convert.FromBase64String(cipher);
        tampered[13] ^= 1;
        Assert.Throws<CryptographicException>(() => LocalPromptRestore.Decode(Convert.ToBase64String(tampered), key));
        // The URL-safe alphabet, which PromptRestore.Cipher also takes, decodes to the same text.
        Assert.Equal(clear, LocalPromptRestore.Decode(cipher.Replace('+', '-').Replace('/', '_'), key));
    }
}
