using NLog;
using Org.BouncyCastle.Security;
using Jallavia.Breeze.Client.Core;
using Jallavia.Hardware.Device.Devices.Cameras;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Jallavia.Breeze.Api.Util.License
{
    public class RtRegisterKeyManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public enum LicenseLibrary
        {
            NONE = 0,
            EVINCE = 1000,
            MDA = 1004,
            IMAGE = 1008,
            STATISTICAL = 1011,
            BREEZE = 1014,
            BREEZEAPI = 1015,
            SUPPORT = 1016
        }
        public const string PublicKeyString = "l8N0t2YV1lX17dXW8uBD440B26l724NV0p{UI5N7q9G@HyiHRv2wZUjyGRgJxxDG0Bh7{0diGOHP5q5FX4qzOqIYNe{k5MkjlN{nQL5QM7tD0r1Ck9kOVSwPO2KeZzucdIlTF8XlEiQfMw{i6k1zwRqu6YfeKx01wEdyIMh73AFCJCWLL4eBrMsxjjHNMgnwnAn0OpOp85lm2J10M26JELm8AlhhHbgVXjDWA0ELRJk01680s7Dd5Pybytynxj@MrVwKub7akjgzvdjVuU5IApo12TLJOSaYvHSLEOTR70GV0HQHL4s8do4@LBmiEcVBBXheWoY5vi8Kxq8@VEfgThnhbLMZjCvUAdU8q8LxwAbT1FnDBIPxzXPJFb8f3zStPKzc68uXbu5VwKK9Z50Iwt{o9en01L8024NV0hTy1hBMXzz12h7FD33rLGYxxSkoil050kPbDkK{1{Y1J3ZVCPu{YZJm4PtkJZm30qaYh@JIUS@5V1zYmN9o{c6f1SejThy5ccHLrFrhQlsRxg{W2uxb@huRIrzWWdfz@T1KcedGX9BfHHEc7GoLr2WDQrYZyjY5BrqhHMdBxUy7";
        const string PublicKeyStringTrial = "l8N0s2YV1lX17dXW8uBD440B26l724NV0p{UI5N7q9G@HyiHRv2wZUjyGRgJxxDG0Bh7{0diGOHP5q5FX4qzOqIYNe{k5MkjlN{nQL5QM7tD0r1Ck9kOVSwPO2KeZzucdIlTF8XlEiQfMw{i6k1zwRqu6YfeKx01wEdyIMh73AFCJCWLL4eBrMsxjjHNMgnwnAn0OpOp85lm2J10M26JELm8AlhhHbgVXjDWA0ELRJk01680s7Dd5Pybytynxj@MrVwKub7akjgzvdjVuU5IApo12TLJOSaYvHSLEOTR70GV0HQHL4s8do4@LBmiEcVBBXheWoY5vi8Kxq8@VEfgThnhbLMZjCvUAdU8q8LxwAbT1FnDBIPxzXPJFb8f3zStPKzc68uXbu5VwKK9Z50Iwt{o9en01H80248VvtN3L04U{eEJlTYumq0onVBx1nFHDSwnkmSbpc7e16lPsVk@A0krpt9Ohzd{M3GWyp7dtOaUfzUcRV6GB5p8@0kZYqj@r9ZxaeDlUyjqLEnku0yniCS6ovxq196wj7ZIbZpotEsU8gQHxhXNleXj{mBLSbSbSu{jIdlM@3jpmN0";
        public static RtRegInfo CurRegInfo = null;
        private int _pos = 0;

        public static string ConvertKeyToText(sbyte[] bytes)
        {
            try
            {
                var exitbytes = new byte[bytes.Length * 2];
                int p = 0, r = 0;

                foreach (var b in bytes)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        exitbytes[p] |= (byte)(((b >> i) & 1) << r);

                        if (++r == 6)
                        {
                            int val = exitbytes[p];
                            if (val >= 37)
                                val = 97 + (val - 37);
                            else if (val >= 10)
                                val = 64 + (val - 10);
                            else
                                val += 48;

                            exitbytes[p] = (byte)val;

                            r = 0;
                            p++;
                        }
                    }
                }

                if (r != 0)
                {
                    int val = exitbytes[p];
                    if (val >= 37)
                        val = 97 + (val - 37);
                    else if (val >= 10)
                        val = 64 + (val - 10);
                    else
                        val += 48;

                    exitbytes[p] = (byte)val;
                    p++;
                }

                return Encoding.GetEncoding("iso-8859-1").GetString(exitbytes, 0, p);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        private static sbyte[] ConvertTextToKey(string text)
        {
            try
            {
                var exit = new sbyte[text.Length];
                var bytes = StringHelper.GetBytes(text, "iso-8859-1");

                int p = 0, r = 0;
                foreach (var b in bytes)
                {
                    int val = b;

                    if (val >= 97)
                        val = val + 37 - 97;
                    else if (val >= 64)
                        val = val + 10 - 64;
                    else
                        val = val - 48;

                    var b2 = (sbyte)val;

                    for (int i = 0; i < 6; i++)
                    {
                        exit[p] |= (sbyte)(((b2 >> i) & 1) << r);

                        if (++r == 8)
                        {
                            r = 0;
                            p++;
                        }
                    }
                }

                var final = new sbyte[p];

                for (int i = 0; i < p; i++)
                {
                    final[i] = exit[i];
                }

                return final;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        static string ProcessString(string text)
        {
            StringBuilder exitStr = new();
            var str = text;
            foreach (char c in str)
            {
                if (c >= '!' && c < 127)
                {
                    exitStr.Append(c);
                }
            }
            return exitStr.ToString().Replace("<br>", "");
        }

        static string ProcessString2(string text)
        {
            StringBuilder exitStr = new();
            var str = text;
            foreach (char c in str)
            {
                if (c >= '!' && c < 255)
                {
                    exitStr.Append(c);
                }
            }
            return exitStr.ToString().Replace("<br>", "");
        }

        public static bool Verify(RtRegInfo regInfo)
        {
            return VerifyString(regInfo.RegText, regInfo.Signature, PublicKeyString);
        }

        public static bool VerifyString(string text, string signature, string keyString)
        {
            var pubKeyString = ConvertTextToKey(keyString);

            var keyBytes = new byte[pubKeyString.Length];
            Buffer.BlockCopy(pubKeyString, 0, keyBytes, 0, pubKeyString.Length);
            var pubDsaKey = (Org.BouncyCastle.Crypto.Parameters.DsaPublicKeyParameters)PublicKeyFactory.CreateKey(keyBytes);

            var dsaParameters = new DSAParameters
            {
                G = pubDsaKey.Parameters.G.ToByteArrayUnsigned(),
                P = pubDsaKey.Parameters.P.ToByteArrayUnsigned(),
                Q = pubDsaKey.Parameters.Q.ToByteArrayUnsigned(),
                Y = pubDsaKey.Y.ToByteArrayUnsigned()
            };

            var dsa = new DSACryptoServiceProvider();
            dsa.ImportParameters(dsaParameters);

            var deformatter = new DSASignatureDeformatter(dsa);

            deformatter.SetHashAlgorithm("SHA1");

            var sha1 = SHA1.Create();
            // there is an issue: the string in the signature is not the same
            // as the string in the file. We keep the old one also 
            // we try both the strings to verify, to catch both situations:
            // new files with new strings or old files with old strings 
            string textProcessed = ProcessString(text);
            string textProcessed2 = ProcessString2(text);


            // We need to calculate hash in same way as it was calculated in php script on server side.
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(textProcessed));
            var hash2 = sha1.ComputeHash(Encoding.UTF8.GetBytes(textProcessed2));


            // Signature from the license file is formatted to 41 bytes text string, base64 encoded (48 bytes). 
            // This is because the licensefile is compatible with the old microfluidic image license file format that went from 40 to 48 bytes. 
            // This text format has a fixed length because this provides a way to change the license without having to search for signature or public key end.
            // So after loading the binary base64 decoded byte array, we truncate it to the correct length. 
            var signatureTruncated = ConvertTextToKey(signature);

            var signatureByteArray = new byte[signatureTruncated.Length];
            Buffer.BlockCopy(signatureTruncated, 0, signatureByteArray, 0, signatureTruncated.Length);

            // Finally, re-format to pair of 20-byte numbers (format used by .NET implementation)
            signatureByteArray = DerToP1363(signatureByteArray);

            return deformatter.VerifySignature(hash, signatureByteArray) || deformatter.VerifySignature(hash2, signatureByteArray);
        }

        // Load ASN.1 signature well-formed, .NET implementation excepts P1363
        static byte[] DerToP1363(byte[] signature)
        {
            // Verify ASN.1 BER
            if (signature[0] != 0x30 || signature[1] != signature.Length - 2 || signature[2] != 0x02 || signature[4 + signature[3]] != 0x02)
            {
                throw new Exception("Signature is not in DER format");
            }

            // Signature Part 1
            var sigPart1Size = signature[3];
            var sigPart1CopySize = (byte)Math.Min((byte)20, sigPart1Size);
            var signaturePart1 = signature.Skip(4 + (sigPart1Size == 21 ? 1 : 0)).Take(sigPart1CopySize);

            if (sigPart1CopySize < 20)
            {
                signaturePart1 = Enumerable.Repeat((byte)0, 20 - sigPart1CopySize).Concat(signaturePart1);
            }

            // Signature Part 2
            var sigPart2Size = signature[(4 + sigPart1Size + 1)];
            var sigPart2CopySize = (byte)Math.Min((byte)20, sigPart2Size);
            var signaturePart2 = signature.Skip(signature.Length - sigPart2CopySize).Take(sigPart2CopySize);

            if (sigPart2CopySize < 20)
            {
                signaturePart2 = Enumerable.Repeat((byte)0, 20 - sigPart2CopySize).Concat(signaturePart2);
            }

            return signaturePart1.Concat(signaturePart2).ToArray();
        }

        private static string GetRowColumn(string row, int column)
        {
            var strArray = row.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (column >= strArray.Length)
            {
                return "";
            }

            return strArray[column];
        }

        public bool ParseRegAndVerifyInfoFile()
        {
            return ParseRegAndVerifyInfoFile(null);
        }

        private bool ParseRegAndVerifyInfoFile(string weblicense)
        {
            if (weblicense == null)
            {
                try
                {
                    CurRegInfo = ParseRegInfoFile(BreezePaths.LicenseFilePath);
                }
                catch (FileNotFoundException)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && new IniFile(Camera.IniFilePath).ReadValue("Settings", "ZalneTia SDK") == "1")
                    {
                        CurRegInfo = new RtRegInfo();
                        CurRegInfo.Features.Add(RtRegInfo.LicenseFeature.Record);
                        CurRegInfo.Features.Add(RtRegInfo.LicenseFeature.ZalneTiaRecorder);
                        // The license check will fail because the SN is unknown, so we skip it and return true.
                        return true;
                    }
                }
            }
            else
            {
                try
                {
                    CurRegInfo = ParseRegInfoText(weblicense);
                }
                catch (RtRegKeyParserException)
                {
                    CurRegInfo = null;
                }
            }

            if (CurRegInfo != null && CurRegInfo.Created <= DateTimeHelper.CurrentUnixTimeMillis())
            {
                if (VerifyString(CurRegInfo.RegText, CurRegInfo.Signature, PublicKeyString))
                {
                    return true;
                }

                if (VerifyString(CurRegInfo.RegText, CurRegInfo.Signature, PublicKeyStringTrial))
                {
                    return true;
                }
            }

            return false;
        }

        private RtRegInfo ParseRegInfoFile(string keyfile)
        {
            if (!File.Exists(keyfile))
            {
                throw new FileNotFoundException($"License file not found: {keyfile}");
            }

            return ParseRegInfoText(File.ReadAllText(keyfile, Encoding.UTF8));
        }

        private static bool IsBase64String(string base64)
        {
            Span<byte> buffer = new Span<byte>(new byte[base64.Length]);
            return Convert.TryFromBase64String(base64, buffer, out _);
        }

        public RtRegInfo ParseRegInfoText(string text)
        {
            if (IsBase64String(text))
                text = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(text));

            try
            {
                _pos = 0;

                var regInfo = new RtRegInfo();
                const string format = "yyyy-MM-dd";
                var text2 = "";
                string test;

                do
                {
                    test = ReadLine(text);
                } while (!LicenseStart(test));

                text2 += test;

                text2 += (test = ReadLine(text));

                do
                {
                    if (test.StartsWith("Created", StringComparison.Ordinal))
                    {
                        var row = GetRowColumn(test, 1);
                        if (row.Length > 0)
                        {
                            regInfo.Created = GetUnixTimeFromString(row, format);
                        }
                    }
                    else if (test.StartsWith("ID", StringComparison.Ordinal))
                    {
                        regInfo.Id = RtDataFormat.ToNumberInt(GetRowColumn(test, 1));
                    }
                    else if (test.StartsWith("LID", StringComparison.Ordinal) || test.StartsWith("LicenseID", StringComparison.Ordinal))
                    {
                        regInfo.Lid = RtDataFormat.ToNumberInt(GetRowColumn(test, 1));
                    }
                    else if (test.StartsWith("Company", StringComparison.Ordinal))
                    {
                        regInfo.Company = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("Name", StringComparison.Ordinal))
                    {
                        regInfo.Name = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("Email", StringComparison.Ordinal))
                    {
                        regInfo.Email = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("Range", StringComparison.Ordinal))
                    {
                        // Parameter no longer used.
                    }
                    else if (test.StartsWith("License", StringComparison.Ordinal))
                    {
                        regInfo.Professional = GetRowColumn(test, 1).Equals("Professional");
                    }
                    else if (test.StartsWith("Version", StringComparison.Ordinal))
                    {
                        regInfo.Version = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("Domain", StringComparison.Ordinal))
                    {
                        regInfo.IpMask = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("TimeStamp"))
                    {
                        regInfo.Timestamp = long.Parse(GetRowColumn(test, 1));
                    }
                    else if (test.StartsWith("Type", StringComparison.Ordinal))
                    {
                        var type = GetRowColumn(test, 1);
                        if (Enum.TryParse<RtRegInfo.LicenseType>(type, out var licenseType))
                        {
                            regInfo.AccountLicenseType = licenseType;
                        }
                        else
                        {
                            regInfo.AccountLicenseType = RtRegInfo.LicenseType.NONE;
                        }
                    }
                    else if (test.StartsWith("UAC", StringComparison.Ordinal))
                    {
                        regInfo.SerialUac = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("UDC", StringComparison.Ordinal))
                    {
                        regInfo.SerialUdc = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("UFC", StringComparison.Ordinal))
                    {
                        regInfo.SerialUfc = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("UMC", StringComparison.Ordinal))
                    {
                        regInfo.SerialUmc = GetRowColumn(test, 1);
                    }
                    else if (test.StartsWith("IsArchived"))
                    {
                        regInfo.IsArchived = GetRowColumn(test, 1).Equals("true");
                    }
                    else if (test.StartsWith("Features", StringComparison.Ordinal))
                    {
                        var text3 = GetRowColumn(test, 1);
                        if (!String.IsNullOrEmpty(text3))
                        {
                            regInfo.Features = text3.Split(';').Select(Enum.Parse<RtRegInfo.LicenseFeature>).ToList();
                        }
                    }

                    text2 += (test = ReadLine(text));
                } while (!test.Equals("-----------------------------"));

                text2 += ReadLine(text);

                text2 += (test = ReadLine(text));

                while (!ContainsText(test, "Signature"))
                {
                    var license = EnumUtil.ToEnum(GetRowColumn(test, 0), LicenseLibrary.NONE);
                    var licenseType = EnumUtil.ToEnum(GetRowColumn(test, 1), RtRegInfo.LicenseType.NONE);
                    var row2 = GetRowColumn(test, 2);
                    long expired = 0;
                    if (row2.Length > 0)
                    {
                        expired = GetUnixTimeFromString(row2, format);
                    }

                    regInfo.AddLicense(license, licenseType, expired);
                    text2 += (test = ReadLine(text));
                }

                regInfo.Signature = ReadLine(text);

                if (ContainsText(regInfo.Signature, "DO NOT EDIT"))
                {
                    text2 += regInfo.Signature;
                    regInfo.Signature = "";
                }
                else
                {
                    text2 += ReadLine(text);
                }

                regInfo.RegText = text2;
                return regInfo;
            }
            catch (Exception)
            {
                throw new RtRegKeyParserException();
            }
        }

        private static bool LicenseStart(string line)
        {
            return ContainsText(line, "#### Evince License File ####") || ContainsText(line, "#### Jallavia License File ####");
        }

        private static long GetUnixTimeFromString(string dateTimeStr, string format)
        {
            var dateTime = DateTime.ParseExact(dateTimeStr, format, System.Globalization.CultureInfo.InvariantCulture);
            return DateTimeHelper.UnixTimeMillis(dateTime);
        }

        private static bool ContainsText(string line, string text)
        {
            return line != null && text != null && line.Contains(text);
        }

        private string ReadLine(string text)
        {
            var foundChars = "<br>";
            int foundIndex = 0;

            var outputBuilder = new StringBuilder(30);

            if (_pos >= text.Length)
            {
                throw new RtRegKeyParserException("License error: no more lines to read");
            }

            while (_pos < text.Length)
            {
                if (text[_pos] == foundChars[foundIndex])
                {
                    if (++foundIndex == foundChars.Length)
                    {
                        _pos++; // skip last '>' otherwise it would be read as first line in next call to this function.                                         
                        return outputBuilder.ToString()[..(outputBuilder.Length - 3)];
                    }
                }
                else
                {
                    foundIndex = 0;
                }

                if (text[_pos] != '\r')
                {
                    if (text[_pos] != '\n')
                    {
                        outputBuilder.Append(text[_pos]);
                    }
                    else if (outputBuilder.Length != 0)
                    {
                        _pos++;
                        return outputBuilder.ToString();
                    }
                }

                _pos++;
            }

            return outputBuilder.ToString();
        }
    }

    public class RtRegKeyParserException : Exception
    {
        public RtRegKeyParserException() : base("The license file is corrupt") { }
        public RtRegKeyParserException(string text) : base(text) { }
    }
}
