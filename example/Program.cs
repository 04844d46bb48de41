// The library's one example: dotnet run --project example -- encrypt|decrypt FILE KEY
// The key text is taken as UTF-8 bytes; the JQEnDecrypt_t code that comes back is printed.
using static JQEnDecrypt.JQEnDecrypt;

if (args.Length != 3 || (args[0] != "encrypt" && args[0] != "decrypt"))
{
    System.Console.Error.WriteLine("usage: encrypt|decrypt FILE KEY");
    return 2;
}
byte[] Key = System.Text.Encoding.UTF8.GetBytes(args[2]);
JQEnDecrypt_t retcode = args[0] == "encrypt" ? JQEncrypt(args[1], Key, "") : JQDecrypt(args[1], Key, "");
System.Console.WriteLine(retcode);
return 0;
