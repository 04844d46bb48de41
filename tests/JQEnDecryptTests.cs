using Xunit;
using static JQEnDecrypt.JQEnDecrypt;

// Each test works on files in a temporary folder of its own.
public class JQEnDecryptTests : System.IDisposable
{
    private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("secret");
    private static readonly byte[] Original = System.Text.Encoding.UTF8.GetBytes("hello, world: plain text\n");
    private readonly string Dir = System.IO.Directory.CreateTempSubdirectory("JQEnDecrypt").FullName;

    public void Dispose() => System.IO.Directory.Delete(Dir, true);

    private string WriteFile(string name, byte[] content)
    {
        string path = System.IO.Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    private void AssertOnlyFile(string name) =>
        Assert.Equal(new[] { name }, System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(Dir), System.IO.Path.GetFileName));

    [Fact]
    public void EncryptAppendsKeyAndMarkAndScramblesContentUnderTheSameName()
    {
        string path = WriteFile("notes.txt", Original);

        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQEncrypt(path, Key, ""));

        byte[] encrypted = System.IO.File.ReadAllBytes(path);
        Assert.Equal(Original.Length + Key.Length + 4, encrypted.Length);
        Assert.Equal((byte)'E', encrypted[^4]);
        Assert.Equal((byte)'n', encrypted[^3]);
        Assert.NotEqual(Original, encrypted[..Original.Length]);
        AssertOnlyFile("notes.txt");
    }

    [Fact]
    public void DecryptGivesBackTheOriginalBytesUnderTheSameName()
    {
        string path = WriteFile("noext", Original);
        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQEncrypt(path, Key, ""));

        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQDecrypt(path, Key, ""));

        Assert.Equal(Original, System.IO.File.ReadAllBytes(path));
        AssertOnlyFile("noext");
    }

    [Fact]
    public void ShortAndMissingFilesAreRefused()
    {
        string shortFile = WriteFile("short.txt", new byte[] { 1, 2, 3 });
        string missing = System.IO.Path.Combine(Dir, "missing.txt");

        Assert.Equal(JQEnDecrypt_t.FlieErrorLen, JQEncrypt(shortFile, Key, ""));
        Assert.Equal(JQEnDecrypt_t.FlieErrorLen, JQDecrypt(shortFile, Key, ""));
        Assert.Equal(JQEnDecrypt_t.FileOptionError, JQEncrypt(missing, Key, ""));
        Assert.Equal(JQEnDecrypt_t.FileOptionError, JQDecrypt(missing, Key, ""));
    }

    [Fact]
    public void TheMarkTellsEncryptedFromPlainFiles()
    {
        string path = WriteFile("notes.txt", Original);
        JQEncrypt(path, Key, "");
        byte[] encrypted = System.IO.File.ReadAllBytes(path);

        Assert.Equal(JQEnDecrypt_t.FileEncrypted, JQEncrypt(path, Key, ""));
        Assert.Equal(encrypted, System.IO.File.ReadAllBytes(path));
        Assert.Equal(JQEnDecrypt_t.FlieIsNoEncrypt, JQDecrypt(WriteFile("plain.txt", Original), Key, ""));
    }

    [Fact]
    public void DecryptChecksTheKeyAndTheCrc()
    {
        string path = WriteFile("notes.txt", Original);
        JQEncrypt(path, Key, "");
        byte[] encrypted = System.IO.File.ReadAllBytes(path);

        Assert.Equal(JQEnDecrypt_t.FlieErrorKey, JQDecrypt(path, System.Text.Encoding.UTF8.GetBytes("wrong"), ""));
        Assert.Equal(encrypted, System.IO.File.ReadAllBytes(path));

        encrypted[^1] ^= 0xff;
        System.IO.File.WriteAllBytes(path, encrypted);
        Assert.Equal(JQEnDecrypt_t.FlieErrorCRC, JQDecrypt(path, Key, ""));
    }
}
