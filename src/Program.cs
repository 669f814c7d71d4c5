using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace mdfDecompressor
{
    class Program
    {
        /// <summary>
        /// Seed is prefixed to the file name before hashing, and KeyLength is how many key bytes
        /// are cycled over the payload.
        /// </summary>
        class GameInfo
        {
            public string Name { get; set; }
            public string Seed { get; set; }
            public uint KeyLength { get; set; }
        }

        static RNG rng;
        static MD5 md5;

        /// <summary>
        /// "-c" consumes the next argument as a file to compress, and every other argument is
        /// decompressed. A trailing "-c" makes args[++i] throw IndexOutOfRangeException.
        /// </summary>
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-c")
                {
                    CompressMDF(args[++i]);
                }
                else
                {
                    DecompressMDF(args[i]);
                }
            }
        }

        static byte[] DecompressMfl(byte[] data)
        {
            var output = new byte[4194304];

            var input_size = data.Length;
            var input = 1;
            var output_size = 0;
            int blockfmt = (data[0] >> 5) + 1;
            if (blockfmt == 2)
            {
                int len = data[0] & 0x1f;
                while (true)
                {
                    int opcode = len >> 5;
                    if (len >= 0x20)
                    {
                        if (opcode == 7)
                        {
                            int lencode;
                            do
                            {
                                lencode = data[input++];
                            }
                            while (lencode == 0xff);
                        }
                    }
                    else if (input > input_size || output_size > output.Length)
                    {
                        break;
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns the number of bytes written, or 0 on any input or output overrun or on a match
        /// reaching before the output start. The first byte's top three bits plus one give the
        /// format, and its low five bits are the first control, which is below 32 and so is a
        /// literal run. A control of 32 or more is a match of (control&gt;&gt;5)+2 bytes from
        /// ((control&amp;31)&lt;&lt;8)+next byte+1 back. For example, 0x45 then 0x10 copies 4 bytes
        /// from 1297 back.
        /// </summary>
        unsafe static uint DecompressMfl(byte* input_buf, uint input_size, byte* output_buf, int output_size)
        {
            byte* input_end = input_buf + input_size;
            uint first_byte = *input_buf;
            byte* output_buf_end = output_buf + output_size;
            uint blockfmt = (first_byte >> 5) + 1;
            if (blockfmt == 1)
            {
                byte* output_start = output_buf;
                bool continue_decompress = true;
                // 3-bit block type value is 1
                uint len = (first_byte & 31);
                while (true)
                {
                    byte* ip = input_buf + 1;
                    while (len >= 32)
                    {
                        // In format 1, length code 7 adds a single extra byte, so a match copies
                        // at most 6+255+3 = 264 bytes.
                        uint op_count_l = (len >> 5) - 1;
                        if (op_count_l == 6)
                        {
                            if (ip >= input_end)
                            {
                                return 0;
                            }
                            op_count_l += *(ip++);
                        }

                        if (ip >= input_end)
                        {
                            return 0;
                        }
                        uint op_ofs = *(ip++);

                        byte* op_end = output_buf + op_count_l + 3;
                        byte* copy_start = output_buf - ((len & 31) << 8) - op_ofs;
                        if (op_end > output_buf_end || output_start > copy_start - 1)
                        {
                            return 0;
                        }

                        // If input ends right after a match, decoding finishes once that match is
                        // written. Otherwise the next byte becomes the next control.
                        if (ip >= input_end)
                        {
                            continue_decompress = false;
                        }
                        else
                        {
                            len = *(ip++);
                        }
                        // Distance 1 (both offset parts 0) repeats the last output byte. For
                        // example, 0x20 then 0x00 writes it three more times.
                        if (copy_start == output_buf)
                        {
                            byte value = *(copy_start - 1);
                            *(output_buf++) = value;
                            *(output_buf++) = value;
                            *(output_buf++) = value;
                            while (op_count_l > 0)
                            {
                                op_count_l--;
                                *(output_buf++) = value;
                            }
                        }
                        else
                        {
                            byte* copy_pnt = copy_start - 1;
                            *(output_buf++) = *(copy_pnt++);
                            *(output_buf++) = *(copy_pnt++);
                            *(output_buf++) = *(copy_pnt++);
                            while (op_count_l > 0)
                            {
                                op_count_l--;
                                *(output_buf++) = *(copy_pnt++);
                            }
                        }
                        if (!continue_decompress)
                        {
                            return (uint)(output_buf - output_start);
                        }
                    }

                    // Any other control is a literal run of len+1 bytes starting at ip.
                    if (output_buf + len + 1 > output_buf_end || ip + len + 1 > input_end)
                    {
                        return 0;
                    }
                    // input_buf ends on the byte after the literals, which is the next control.
                    // Input ending exactly here is the normal finish.
                    input_buf = ip + 1;
                    uint count = len;
                    *(output_buf++) = *ip;
                    while (count > 0)
                    {
                        count--;
                        *(output_buf++) = *(input_buf++);
                    }
                    if (input_buf >= input_end)
                    {
                        return (uint)(output_buf - output_start);
                    }
                    len = *input_buf;
                    continue_decompress = true;
                }
            }
            // Format 2 differs from format 1 only in how long and far matches are coded.
            if (blockfmt == 2)
            {
                byte* output_start = output_buf;
                bool continue_decompress = true;
                uint len = (first_byte & 31);
                while (true)
                {
                    byte* ip = input_buf + 1;
                    while (len >= 32)
                    {
                        uint ofs = (len & 31) << 8;
                        uint op_count = len >> 5;
                        uint op_count_l = op_count - 1;
                        // Length code 7 keeps adding bytes while each is 0xff. For example, 7
                        // followed by 0xff and 0x10 gives op_count_l = 6+255+16 = 277, which is a
                        // 280-byte copy.
                        if (op_count == 7)
                        {
                            uint extra;
                            do
                            {
                                if (ip >= input_end)
                                {
                                    return 0;
                                }
                                extra = *(ip++);
                                op_count_l += extra;
                            }
                            while (extra == 0xff);
                        }
                        if (ip >= input_end)
                        {
                            return 0;
                        }
                        uint op_ofs = *(ip++);
                        byte* copy_start = output_buf - ofs - op_ofs;
                        // Low bits 31 with offset byte 255 read a big-endian far offset, giving a
                        // distance of (high<<8|low)+8192. For example, 0x01, 0x00 reaches back
                        // 8448 bytes.
                        if (op_ofs == 255 && ofs == 7936)
                        {
                            if (ip + 2 > input_end)
                            {
                                return 0;
                            }
                            uint far_ofs_high = *(ip++);
                            uint far_ofs_low = *(ip++);
                            copy_start = output_buf - (far_ofs_low + (far_ofs_high << 8)) - 8191;
                        }

                        byte* op_end = output_buf + op_count_l + 3;
                        if (op_end > output_buf_end || output_start > copy_start - 1)
                        {
                            return 0;
                        }

                        if (ip >= input_end)
                        {
                            continue_decompress = false;
                        }
                        else
                        {
                            len = *(ip++);
                        }
                        if (copy_start == output_buf)
                        {
                            byte value = *(copy_start - 1);
                            *(output_buf++) = value;
                            *(output_buf++) = value;
                            *(output_buf++) = value;
                            while (op_count_l > 0)
                            {
                                op_count_l--;
                                *(output_buf++) = value;
                            }
                        }
                        else
                        {
                            byte* copy_pnt = copy_start - 1;
                            *(output_buf++) = *(copy_pnt++);
                            *(output_buf++) = *(copy_pnt++);
                            *(output_buf++) = *(copy_pnt++);
                            while (op_count_l > 0)
                            {
                                op_count_l--;
                                *(output_buf++) = *(copy_pnt++);
                            }
                        }
                        if (!continue_decompress)
                        {
                            return (uint)(output_buf - output_start);
                        }
                    }

                    if (output_buf + len + 1 > output_buf_end || ip + len + 1 > input_end)
                    {
                        return 0;
                    }
                    input_buf = ip + 1;
                    uint count = len;
                    *(output_buf++) = *ip;
                    while (count > 0)
                    {
                        count--;
                        *(output_buf++) = *(input_buf++);
                    }
                    if (input_buf >= input_end)
                    {
                        return (uint)(output_buf - output_start);
                    }
                    len = *input_buf;
                    continue_decompress = true;
                }
            }
            // A first byte of 0x40 or more selects neither format.
            return 0;
        }

        /// <summary>
        /// Allocates exactly output_size bytes and returns the whole array, even if fewer bytes
        /// were decoded. A decoder result of 0 becomes InvalidDataException. An empty data array
        /// makes &amp;data[0] throw IndexOutOfRangeException.
        /// </summary>
        unsafe static byte[] DecompressMfl(byte[] data, int output_size)
        {
            var output = new byte[output_size];
            fixed (byte* dataptr = &data[0])
            fixed (byte* outptr = &output[0])
                if (DecompressMfl(dataptr, (uint)data.Length, outptr, output_size) == 0)
                {
                    throw new System.IO.InvalidDataException("Damaged mfl data");
                }
            return output;
        }

        /// <summary>
        /// XORs buf in place, so the same call both applies and removes the layer. The MD5 of the
        /// seed text becomes four 32-bit words in machine byte order. These seed the twister, whose
        /// outputs fill key2 four bytes each. With KeyLength 64, sixteen outputs fill key2, and
        /// byte 70 is XORed with key2[6].
        /// </summary>
        static void Unobfuscate(byte[] buf, int len, GameInfo gameInfo, string filename)
        {
            string seed = gameInfo.Seed + filename.ToLower();
            byte[] bytes = Encoding.ASCII.GetBytes(seed);
            byte[] hash = md5.ComputeHash(bytes);
            uint[] init_key = new uint[hash.Length / 4];
            Buffer.BlockCopy(hash, 0, init_key, 0, hash.Length);
            rng.init_by_array(init_key, 4);
            uint key_length = gameInfo.KeyLength;
            // Rounding up to a multiple of four keeps the four-byte writes in bounds. For example,
            // KeyLength 10 allocates 12 bytes but cycles only the first 10.
            byte[] key2 = new byte[(key_length + 3) & ~(uint)0x03];
            for (int i = 0; i < key_length; i += 4)
            {
                uint val = rng.genrand_int32();
                byte[] bytes2 = BitConverter.GetBytes(val);
                key2[i] = bytes2[0];
                key2[i + 1] = bytes2[1];
                key2[i + 2] = bytes2[2];
                key2[i + 3] = bytes2[3];
            }
            for (int i = 0; i < len; i++)
            {
                buf[i] ^= key2[i % key_length];
            }
        }

        /// <summary>
        /// Any magic other than "mdf" or "mfl" writes nothing. Files under three bytes throw in
        /// GetString. A matching file under eight bytes gives a negative payload length and throws.
        /// </summary>
        static void DecompressMDF(string s)
        {
            rng = new RNG();
            md5 = MD5.Create();

            var gameInfo = new GameInfo()
            {
                KeyLength = 64,
                Name = "Sonic 2 GG - VC 3DS",
                Seed = "25G/xpvTbsb+6"
            };
            var data = System.IO.File.ReadAllBytes(s);
            var magic = System.Text.Encoding.ASCII.GetString(data, 0, 3);
            if (magic == "mdf" || magic == "mfl")
            {
                var data2 = new byte[data.Length - 8];
                Array.Copy(data, 8, data2, 0, data2.Length);
                // The key depends on the input file's name, so a renamed file gets a different
                // key.
                Unobfuscate(data2, data2.Length, gameInfo, System.IO.Path.GetFileName(s));
                if (magic == "mdf")
                {
                    // Output drops everything from the last ".m", so "data.bin.mdf" becomes
                    // "data.bin". A path without ".m" makes Substring throw.
                    using (var stream2 = System.IO.File.Create(s.Substring(0, s.LastIndexOf(".m"))))
                    using (var stream = new System.IO.MemoryStream(data2))
                    using (var decStream = new Ionic.Zlib.ZlibStream(stream, Ionic.Zlib.CompressionMode.Decompress))
                    {
                        byte[] buffer = new byte[1024];
                        int numRead;
                        while ((numRead = decStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream2.Write(buffer, 0, numRead);
                        }
                    }
                }
                else if (magic == "mfl")
                {
                    // The expected size is read from header bytes 4 to 7 with BitConverter.
                    data2 = DecompressMfl(data2, BitConverter.ToInt32(data, 4));
                    var filename = s.Substring(0, s.LastIndexOf(".m"));
                    using (var file = System.IO.File.Create(filename))
                    {
                        file.Write(data2, 0, data2.Length);
                    }
                }
            }
        }

        /// <summary>
        /// The key uses the output name s + ".m". This is the name DecompressMDF hashes when it is
        /// given that file.
        /// </summary>
        static void CompressMDF(string s)
        {
            rng = new RNG();
            md5 = MD5.Create();

            var gameInfo = new GameInfo()
            {
                KeyLength = 64,
                Name = "Sonic 2 GG - VC 3DS",
                Seed = "25G/xpvTbsb+6"
            };
            var data = System.IO.File.ReadAllBytes(s);
            UInt32 orig_len = (UInt32)data.Length;
            using (var file = System.IO.File.Create(s + ".m"))
            using (var writer = new System.IO.BinaryWriter(file))
            using (var stream = new System.IO.MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after disposing the zlib stream flushes
                // its final block.
                using (var zip = new Ionic.Zlib.ZlibStream(stream, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.BestCompression, true))
                {
                    zip.Write(data, 0, data.Length);
                }
                var data2 = stream.ToArray();
                Unobfuscate(data2, data2.Length, gameInfo, System.IO.Path.GetFileName(s + ".m"));
                // BinaryWriter encodes these four ASCII chars as four bytes, so the length lands
                // at offset 4 and the payload at offset 8.
                writer.Write(new char[4] { 'm', 'd', 'f', '\0' });
                writer.Write(orig_len);
                writer.Write(data2);
            }
        }
    }
}
