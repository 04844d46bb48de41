/*
 * These xUnit tests run JQEncrypt and JQDecrypt against real files and check their return codes
 * and the bytes left on disk. Each test writes its inputs with WriteFile and calls the library. It
 * then compares file contents and uses AssertOnlyFiles to prove that no other file was created,
 * renamed or removed. Dispose deletes the folder and everything the test left in it.
 */
using Xunit;
using static JQEnDecrypt.JQEnDecrypt;

// Each test works on files in a temporary folder of its own.
public class JQEnDecryptTests : System.IDisposable
{
    private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("secret");
    private static readonly byte[] Original = System.Text.Encoding.UTF8.GetBytes("hello, world: plain text\n");
    /// <summary>
    /// xUnit builds a new class instance for each test, so this initializer gives every test a
    /// fresh, empty directory.
    /// </summary>
    private readonly string Dir = System.IO.Directory.CreateTempSubdirectory("JQEnDecrypt").FullName;

    public void Dispose() => System.IO.Directory.Delete(Dir, true);

    private string WriteFile(string name, byte[] content)
    {
        string path = System.IO.Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Both name lists are sorted before comparing, so the order GetFiles returns doesn't matter,
    /// and any extra leftover file makes the test fail.
    /// </summary>
    private void AssertOnlyFiles(params string[] names) =>
        Assert.Equal(System.Linq.Enumerable.Order(names), System.Linq.Enumerable.Order(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(Dir), System.IO.Path.GetFileName)));

    // Plain files whose last bytes look like part of the mark ('n' third from the end, 'E' fourth) are encrypted too;
    // a file of the same stem beside it is left alone.
    [Theory]
    [InlineData("hello, world: plain text\n")]
    [InlineData("the last line\n")]
    [InlineData("THE END\n")]
    public void EncryptAppendsKeyAndMarkAndScramblesContentUnderTheSameName(string text)
    {
        byte[] original = System.Text.Encoding.UTF8.GetBytes(text);
        string path = WriteFile("notes.txt", original);
        WriteFile("notes.bin", Original);

        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQEncrypt(path, Key, ""));

        byte[] encrypted = System.IO.File.ReadAllBytes(path);
        // Encryption adds the key bytes plus four trailing bytes. For example, the 25-byte first
        // input plus the 6-byte "secret" key gives 35 bytes.
        Assert.Equal(original.Length + Key.Length + 4, encrypted.Length);
        Assert.Equal((byte)'E', encrypted[^4]);
        Assert.Equal((byte)'n', encrypted[^3]);
        // Only the original-length prefix is compared, which shows the content itself is scrambled
        // and not just extended.
        Assert.NotEqual(original, encrypted[..original.Length]);
        // The same-stem neighbour must keep its exact bytes.
        Assert.Equal(Original, System.IO.File.ReadAllBytes(System.IO.Path.Combine(Dir, "notes.bin")));
        AssertOnlyFiles("notes.txt", "notes.bin");
    }

    [Fact]
    public void DecryptGivesBackTheOriginalBytesUnderTheSameName()
    {
        string path = WriteFile("noext", Original);
        byte[] sibling = { 1, 2, 3, 4, 5 };
        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQEncrypt(path, Key, ""));
        // The neighbour is created after encryption, so decryption must not overwrite or delete an
        // existing file of the same stem.
        WriteFile("noext.hex", sibling);

        Assert.Equal(JQEnDecrypt_t.FileOptionOk, JQDecrypt(path, Key, ""));

        Assert.Equal(Original, System.IO.File.ReadAllBytes(path));
        Assert.Equal(sibling, System.IO.File.ReadAllBytes(System.IO.Path.Combine(Dir, "noext.hex")));
        AssertOnlyFiles("noext", "noext.hex");
    }

    [Fact]
    public void ShortAndMissingFilesAreRefused()
    {
        string shortFile = WriteFile("short.txt", new byte[] { 1, 2, 3 });
        string missing = System.IO.Path.Combine(Dir, "missing.txt");

        // A 3-byte file is too short for either direction, and both calls report FlieErrorLen.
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

        // A second encryption is refused, and the file's bytes stay exactly as after the first
        // one.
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

        // A wrong key is reported before anything is written, so the encrypted bytes are
        // unchanged.
        Assert.Equal(JQEnDecrypt_t.FlieErrorKey, JQDecrypt(path, System.Text.Encoding.UTF8.GetBytes("wrong"), ""));
        Assert.Equal(encrypted, System.IO.File.ReadAllBytes(path));

        // Flipping every bit of the last byte keeps the mark and key intact but makes decryption
        // report FlieErrorCRC.
        encrypted[^1] ^= 0xff;
        System.IO.File.WriteAllBytes(path, encrypted);
        Assert.Equal(JQEnDecrypt_t.FlieErrorCRC, JQDecrypt(path, Key, ""));
    }
}
