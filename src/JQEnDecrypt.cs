/*
 * Encrypts a file in place and restores it. Encryption appends the key and a four-byte trailer
 * ('E', 'n', then a CRC-16 high and low byte), and masks the payload and key with a key-derived
 * XOR. Decryption removes the mask, checks the embedded key and the CRC, and writes back only the
 * payload. Both public methods write a temporary file beside the input, delete the input and
 * rename the temporary file to the input's extension. JQEncrypt checks its output before
 * committing it by running JQDecrypt on a separate copy, and both report outcomes as JQEnDecrypt_t
 * values rather than exceptions.
 */
namespace JQEnDecrypt
{
    public class JQEnDecrypt
    {
        /// <summary>
        /// Success and general failure are 0 and 1; the specific outcomes are numbered 16 to 21 in
        /// declaration order.
        /// </summary>
        public enum JQEnDecrypt_t : int
        {
            FileOptionOk = 0,
            FileOptionError,
            FileEncrypted = 16,
            FileIsEmpty,
            FlieIsNoEncrypt,
            FlieErrorCRC,
            FlieErrorLen,
            FlieErrorKey
        };
        /// <summary>
        /// Returns true when the first len bytes of both arrays match; both arrays must hold at
        /// least len bytes, and a len of 0 gives true.
        /// </summary>
        private static bool memcmp(byte[] DesBuff, byte[] SrcBuff, int len)
        {
            uint i = 0;
            for (i = 0; i < len; i++)
            {
                if (DesBuff[i] != SrcBuff[i])
                {
                    return (false);
                }
            }
            return true;
        }
        /// <summary>
        /// Reflected CRC-16 with polynomial 0xA001, starting from initVal and inverting the result
        /// at the end; with initVal 0xFFFF, as both callers pass, this is CRC-16/USB. The do-while
        /// consumes a byte before it tests length, so length must be at least 1 and data must hold
        /// that many bytes.
        /// </summary>
        private static ushort crc16_usb(byte[] data, ushort initVal, ushort length)
        {
            int j;
            int datap = 0;
            ushort taps;
            ushort crc = initVal;

            do
            {
                length--;
                crc ^= data[datap];
                datap++;
                for (j = 0; j < 8; j++)
                {
                    // When the low bit is set, shift right and fold in the polynomial; otherwise
                    // only shift.
                    taps = (ushort)(crc & 0x01);
                    if (taps > 0) crc = (ushort)((crc >> 1) ^ 0xa001);
                    else crc >>= 1;
                }
            } while (length != 0);

            crc = (ushort)~crc;
            return crc;
        }

        /// <summary>
        /// An empty extension is passed as null so Path.ChangeExtension drops the extension instead
        /// of leaving a trailing dot.
        /// </summary>
        static private void File_JQModifyExtension(string path, string extension)
        {
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            info.MoveTo(System.IO.Path.ChangeExtension(info.FullName, extension == "" ? null : extension));
        }

        /// <summary>
        /// Encrypts FilePath with Key and returns FileOptionOk, FileEncrypted if the trailer
        /// markers are already present, FlieErrorLen for inputs under four bytes, or
        /// FileOptionError for a failed check or any exception.
        /// </summary>
        public static JQEnDecrypt_t JQEncrypt(string FilePath, byte[] Key, string ReternError)
        {
            string ext = "";
            int FileLen;

            int DataLen;
            int EnStrLen = 4;
            try
            {
                ext = System.IO.Path.GetExtension(FilePath);
                using System.IO.FileStream sourFile = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.BinaryReader binReader = new System.IO.BinaryReader(sourFile);
                FileLen = (int)sourFile.Length;
                // The already-encrypted test below reads the fourth- and third-last bytes, so
                // shorter inputs are rejected.
                if (FileLen < EnStrLen)
                {
                    sourFile.Close();
                    return (JQEnDecrypt_t.FlieErrorLen);
                }
                byte[] Filecontentin;
                // Output layout is payload, key, then the four trailer bytes. For a 5-byte file
                // and a 3-byte key, DataLen is 12: bytes 0–4 hold the payload, 5–7 the key, 8 'E',
                // 9 'n', 10 the CRC high byte and 11 the CRC low byte.
                DataLen = FileLen + EnStrLen + Key.Length;
                byte[] Filecontentout = new byte[DataLen];
                Filecontentin = binReader.ReadBytes(FileLen);
                //写入文件内容
                int i = 0;
                for (i = 0; i < FileLen; i++)
                {
                    Filecontentout[i] = Filecontentin[i];
                }
                //写入密钥
                for (int j = i; j < FileLen + Key.Length; j++)
                {
                    Filecontentout[j] = Key[j - i];
                }
                //CRC校验
                ushort crc_usb;
                // The CRC covers the plaintext payload and key, taken before masking, and leaves
                // out the trailer; in the example above that is 8 bytes.
                crc_usb = crc16_usb(Filecontentout, 0xffff, (ushort)(DataLen - EnStrLen));
                if (FileLen > 0)
                {
                    //EN.dat 文件已经加密过
                    if (Filecontentin[FileLen - EnStrLen] != 'E' || Filecontentin[FileLen - 3] != 'n')
                    {
                        Filecontentout[DataLen - EnStrLen] = (byte)'E';
                        if (FileLen > 1)
                        {
                            //DATA.dat 写入倒数第三字节 n
                            if (Filecontentout[DataLen - 3] != 'n')
                            {
                                Filecontentout[DataLen - 3] = (byte)'n';
                                // Each payload and key byte j is XORed with Key[k]*(j+1),
                                // truncated to a byte, for every key byte k. XOR undoes itself, so
                                // JQDecrypt runs the same loop. For Key {1,2}, the mask at j=0 is
                                // 2^1=3 and at j=1 is 4^2=6. An empty key leaves the bytes
                                // unchanged.
                                for (int j = 0; j < FileLen + Key.Length; j++)
                                {
                                    for (int KeyIndex = Key.Length; KeyIndex > 0; KeyIndex--)
                                    {
                                        Filecontentout[j] ^= (byte)(Key[KeyIndex - 1] * (j + 1));
                                    }

                                }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < FileLen + Key.Length; j++)
                            {
                                for (int KeyIndex = Key.Length; KeyIndex > 0; KeyIndex--)
                                {
                                    Filecontentout[j] ^= (byte)(Key[KeyIndex - 1] * (j + 1));
                                }

                            }
                        }
                    }
                    else
                    {
                        sourFile.Close();
                        return (JQEnDecrypt_t.FileEncrypted);
                    }
                }
                else
                {
                    sourFile.Close();
                    return (JQEnDecrypt_t.FileIsEmpty);
                }
                sourFile.Close();
                // The check copy's name is the full input path with EnTmp.DAT appended, so a.bin
                // becomes a.binEnTmp.DAT.
                string CheckPath = FilePath + "EnTmp.DAT";
                using System.IO.FileStream SaveFile = new System.IO.FileStream(CheckPath, System.IO.FileMode.Create);
                // The CRC goes last, high byte first, after the 'E' and 'n' markers.
                Filecontentout[DataLen - 2] = (byte)(crc_usb >> 8);
                Filecontentout[DataLen - 1] = (byte)(crc_usb & 0xff);
                SaveFile.Write(Filecontentout, 0, DataLen);
                SaveFile.Close();
                JQEnDecrypt_t retcode;
                ReternError = "";
                // JQDecrypt checks the marker, key and CRC of the check copy. On success it
                // replaces that copy with the decoded payload, through a .DeTmp file renamed back
                // to .DAT. The encrypted bytes are still held in Filecontentout.
                retcode = JQEnDecrypt.JQDecrypt(CheckPath, Key,ReternError );
                switch (retcode)
                {
                    case JQEnDecrypt_t.FileOptionOk:
                        // The encrypted buffer is written beside the input only after the check
                        // passes, for example a.bin to a.EnTmp. The input is then deleted and the
                        // temporary file renamed to the input's extension. An input already ending
                        // in .EnTmp has the same path and was just overwritten, so it is not
                        // deleted.
                        string OutPath = System.IO.Path.ChangeExtension(FilePath, "EnTmp");
                        using (System.IO.FileStream SaveFile2 = new System.IO.FileStream(OutPath, System.IO.FileMode.Create))
                        {
                            SaveFile2.Write(Filecontentout, 0, DataLen);
                            SaveFile2.Close();
                        }
                        if (ext != ".EnTmp")
                        {
                            System.IO.File.Delete(FilePath);
                        }
                        // Removes the decoded check copy that JQDecrypt left behind.
                        System.IO.File.Delete(CheckPath);
                        File_JQModifyExtension(OutPath, ext);
                        break;
                    case JQEnDecrypt_t.FlieIsNoEncrypt:
                        System.IO.File.Delete(CheckPath );
                        return (JQEnDecrypt_t.FlieIsNoEncrypt);                       
                    case JQEnDecrypt_t.FileIsEmpty:
                        System.IO.File.Delete(CheckPath);
                        return (JQEnDecrypt_t.FileIsEmpty);
                    case JQEnDecrypt_t.FileOptionError:
                        System.IO.File.Delete(CheckPath);
                        return (JQEnDecrypt_t.FileOptionError);
                    // Key and CRC mismatches found by the check are reported to the caller as
                    // FileOptionError.
                    case JQEnDecrypt_t.FlieErrorKey:
                        System.IO.File.Delete(CheckPath);
                        return (JQEnDecrypt_t.FileOptionError);
                    case JQEnDecrypt_t.FlieErrorCRC:
                        System.IO.File.Delete(CheckPath);
                        return (JQEnDecrypt_t.FileOptionError);
                    case JQEnDecrypt_t.FlieErrorLen:
                        break;                    

                }
            }
            catch (System.Exception exp)
            {
                // Any exception, such as a missing file or a failed rename, ends in
                // FileOptionError.
                ReternError = exp.ToString();
                return (JQEnDecrypt_t.FileOptionError);
            }
            return (JQEnDecrypt_t.FileOptionOk);

        }
        /// <summary>
        /// Decrypts FilePath with Key and returns FileOptionOk, FlieIsNoEncrypt without the 'E'
        /// marker, FlieErrorKey or FlieErrorCRC on a mismatch, FlieErrorLen under four bytes, or
        /// FileOptionError on any exception.
        /// </summary>
        public static JQEnDecrypt_t JQDecrypt(string FilePath, byte[] Key, string ReternError)
        {
            string ext = "";
            int FileLen;
            int DataLen;
            int EnStrLen = 4;
            try
            {
                ext = System.IO.Path.GetExtension(FilePath);
                using System.IO.FileStream sourFile = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.BinaryReader binReader = new System.IO.BinaryReader(sourFile);
                FileLen = (int)sourFile.Length;
                // A file under four bytes cannot hold the trailer.
                if (FileLen < EnStrLen)
                {
                    sourFile.Close();
                    return (JQEnDecrypt_t.FlieErrorLen);
                }
                byte[] Filecontentin;
                // DataLen counts the masked payload and key, which are the bytes before the
                // trailer; for a 12-byte file it is 8.
                DataLen = FileLen - EnStrLen;
                byte[] Filecontentout = new byte[DataLen];
                Filecontentin = binReader.ReadBytes(FileLen);

                //写入文件内容
                for (int i = 0; i < DataLen; i++)
                {
                    Filecontentout[i] = Filecontentin[i];
                }
                if (FileLen > 0)
                {
                    //EN.dat 文件已经加密过
                    if (Filecontentin[FileLen - EnStrLen] == 'E')
                    {
                        if (FileLen > 1)
                        {
                            //DATA.dat 文件三字节通过
                            if (Filecontentin[FileLen - 3] == 'n')
                            {
                                // With 'n' present, the same XOR mask as in JQEncrypt is undone.
                                // With 'E' but no 'n', the bytes stay as stored and go on to the
                                // key and CRC checks.
                                for (int j = 0; j < DataLen; j++)
                                {
                                    for (int KeyIndex = Key.Length; KeyIndex > 0; KeyIndex--)
                                    {
                                        Filecontentout[j] ^= (byte)(Key[KeyIndex - 1] * (j + 1));
                                    }

                                }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < DataLen; j++)
                            {
                                for (int KeyIndex = Key.Length; KeyIndex > 0; KeyIndex--)
                                {
                                    Filecontentout[j] ^= (byte)(Key[KeyIndex - 1] * (j + 1));
                                }

                            }
                        }
                    }
                    else
                    {
                        // Without the 'E' marker the file is left untouched.
                        sourFile.Close();
                        return (JQEnDecrypt_t.FlieIsNoEncrypt);
                    }
                }
                else
                {
                    sourFile.Close();
                    return (JQEnDecrypt_t.FileIsEmpty);
                }
                sourFile.Close();
                //获得秘钥
                byte[] KeyCompare = new byte[Key.Length];
                int ComareIndex;
                // The embedded key is the last Key.Length decoded bytes: with DataLen 8 and a
                // 3-byte key that is bytes 5 to 7. If DataLen is shorter than the key, this index
                // is negative and the resulting exception yields FileOptionError.
                ComareIndex = FileLen - EnStrLen - Key.Length;
                for (int j = ComareIndex; j < ComareIndex + Key.Length; j++)
                {
                    KeyCompare[j - ComareIndex] = Filecontentout[j];

                }
                //密钥校验
                if (!(JQEnDecrypt.memcmp(Key, KeyCompare, Key.Length)))
                {
                    // The decoded tail must equal the supplied key byte for byte; otherwise
                    // nothing is written.
                    return (JQEnDecrypt_t.FlieErrorKey);
                }
                //CRC校验
                ushort crc_usb;
                // The CRC is recomputed over the decoded payload and key, the same bytes JQEncrypt
                // hashed, and compared with the stored high and low bytes.
                crc_usb = crc16_usb(Filecontentout, 0xffff, (ushort)(DataLen));
                if (Filecontentin[FileLen - 2] != (crc_usb >> 8))
                {
                    return (JQEnDecrypt_t.FlieErrorCRC);
                }
                if (Filecontentin[FileLen - 1] != (crc_usb & 0xff))
                {
                    return (JQEnDecrypt_t.FlieErrorCRC);
                }

                // Only the payload, DataLen - Key.Length bytes, is written to a .DeTmp file beside
                // the input. The input is deleted unless it is that same file, and the result
                // takes the input's extension.
                string OutPath = System.IO.Path.ChangeExtension(FilePath, "DeTmp");
                using System.IO.FileStream SaveFile = new System.IO.FileStream(OutPath, System.IO.FileMode.Create);
                SaveFile.Write(Filecontentout, 0, DataLen - Key.Length);
                SaveFile.Close();
                if (ext != ".DeTmp")
                {
                    System.IO.File.Delete(FilePath);
                }
                File_JQModifyExtension(OutPath, ext);

            }
            catch (System.Exception exp)
            {
                // Exceptions, including out-of-range indexes from a short or damaged file, become
                // FileOptionError.
                ReternError = exp.ToString();                
                return (JQEnDecrypt_t.FileOptionError);
            }
            return (JQEnDecrypt_t.FileOptionOk);
        }

    }
}
