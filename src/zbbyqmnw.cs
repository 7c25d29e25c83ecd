/// <summary>
/// Validates license key strings and enforces time limits on use. zuxoxefe first looks up the key's
/// SHA-1 hash in TimedKeys and accepts it inside a date window derived from its month offset.
/// Otherwise the key must equal one fixed decoded string, and the last-write age of the assembly
/// file decides whether it throws; if no file path is available, a yearly calendar cutoff decides
/// instead. zuxoxefi separately checks the format of a 54-character key: the character at index 3
/// picks a salt and a serial blocklist, the serial is checked for range and blocking, and the tail
/// must match a hash of the first 21 characters interleaved with the salt. Failures surface as
/// exceptions with decoded messages, or as false from zuxoxefi.
/// </summary>
internal class zbbyqmnw
{
    private string ComputeKeyHash(string key)
    {
        // The key is hashed as UTF-8 with SHA-1 (20 bytes), and zbbyqmnr.zlydnkyu turns the bytes
        // into text; lookups only succeed if this text has the same form as the TimedKeys keys.
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
        var hash = System.Security.Cryptography.SHA1.Create().ComputeHash(keyBytes, 0,keyBytes.Length);
        return zbbyqmnr.zlydnkyu(hash, 0, hash.Length, true);
    }

    private bool CheckTimedKey(string key)
    {
        // An unknown hash returns false so the caller falls through to the fixed-key check, but a
        // known key outside its window throws rather than returning false.
        var keyHash = ComputeKeyHash(key);
        if (!TimedKeys.ContainsKey(keyHash))
        {
            return false;
        }

        var baseDate = new System.DateTime(2025, 3, 1);
        var monthOffset = TimedKeys[keyHash];
        // Example: with offset 3, the base date moves forward 2 months, and the window opens on
        // the 15th of that month.
        var beginDt = baseDate.AddMonths(monthOffset - 1);

        var startDate = new System.DateTime(beginDt.Year, beginDt.Month, 15);
        if (System.DateTime.UtcNow < startDate)
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(16988)));
        }

        // The window closes at 23:59:59 on the 21st, two months after the start month. For offset
        // 3, it opens in base+2 months and closes in base+4 months, so it spans roughly two months
        // and a week.
        var endMonth = baseDate.AddMonths(monthOffset + 1);
        var endDt = new System.DateTime(endMonth.Year, endMonth.Month, 21, 23, 59, 59);
        if (System.DateTime.UtcNow > endDt)
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(16988)));
        }
        return true;
    }

    public void zuxoxefe(string wvjxpku)
    {
        // A timed key that is inside its window returns at once and skips both the fixed-key
        // comparison and the file-age check.
        if (CheckTimedKey(wvjxpku) == true)
        {
            return;
        }

        // The third argument true makes this comparison ignore case.
        if (string.Compare(wvjxpku, DecodeBase64(bbyqmos.zjpcvcwr(19943)), true) != 0)
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19926)));
        }

        // If reading the location throws, the path stays empty, and CheckTrialFile then falls back
        // to the calendar cutoff instead of reading a file.
        var assemblyPath =  "";
        try
        {
            assemblyPath = GetAssemblyLocation();
        }
        catch
        {
        }

        CheckTrialFile(assemblyPath);
    }

    private bool IsPastYearlyCutoff()
    {
		// Local time is used. Any moment after midnight that starts the fixed month and day counts
		// as past the cutoff, and the result resets when the year changes.
		var now = System.DateTime.Now;
        var year = now.Year;
        return now > new System.DateTime(year, 8, 2);
    }

    private void CheckTrialFile(string filePath)
    {
        // An empty path means no file date is available, so only the yearly cutoff can reject.
        if (filePath.Length == 0)
        {
            if (IsPastYearlyCutoff())
            {
                throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19813)));
            }
            return;
        }

        var now = System.DateTime.Now;
        var fileInfo = new System.IO.FileInfo(filePath);
        var lastWrite = fileInfo.LastWriteTime;
        // A write time more than three days ahead of now is rejected outright, before the age
        // check.
        if (lastWrite > now.AddDays(3))
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19813)));
        }
        var age = now.Subtract(lastWrite);
        // The age is truncated to whole days. For example, 31.9 days becomes 31 and passes, while
        // 32.0 fails.
        if ((int)age.TotalDays > 31)
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19813)));
        }
    }

    /// <summary>
    /// Runs the same empty-path and future-date checks as CheckTrialFile, but applies graded
    /// limits. Over 180 days always throws. Over 120 days throws during hours 10 and 11. Over 60
    /// days throws during hour 11. Example: a file 90 days old throws at 11:30 but passes at 10:30.
    /// </summary>
    private void CheckTrialFileAge(string filePath)
    {
        if (filePath.Length == 0)
        {
            if (IsPastYearlyCutoff())
            {
                throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19587)));
            }
            return;
        }

        var now = System.DateTime.Now;
        var fileInfo = new System.IO.FileInfo(filePath);
        var lastWrite = fileInfo.LastWriteTime;
        if (lastWrite > now.AddDays(3))
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19587)));
        }
        var age = now.Subtract(lastWrite);
        var days = (int) age.TotalDays;
        if (days > 180)
        {
            throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(19979)));
        }
        // When the file is over 120 days old and the hour is 11, this branch throws first, so the
        // over-60 message further down is never reached.
        if (days > 120)
        {
            var hour = now.Hour;
            if (hour==10 || hour==11)
            {
                throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(18917)));
            }
        }

        if (days > 60)
        {
            var hour = now.Hour;
            if (hour==11)
            {
                throw new System.Exception(DecodeBase64(bbyqmos.zjpcvcwr(18720)));
            }
        }
    }

    public static bool zuxoxefi(string wvjxpku)
    {
        // A null key returns false. Length is measured after trimming, so surrounding whitespace
        // is allowed.
        if (wvjxpku == null  || wvjxpku.Trim().Length != 54)
        {
            return false;
        }

        var trimmed = wvjxpku.Trim();
        // Any letter other than E, F or H leaves the salt empty, and VerifyKey then returns false
        // once the serial check passes.
        var keyType = trimmed[3];
        var salt = "";
        var blockedSerials = new int[] {};
        if (keyType == 'E')
        {
            salt = DecodeBase64(bbyqmos.zjpcvcwr(18687));
            // Entries above 65535 pack an inclusive range. For example, 66113 is 1×65536 + 577,
            // which blocks serials 1 through 577.
            blockedSerials = new int[] {66113, 37946276, 61212059, 1439, 1654, 1932, 1972};
        }
        else if (keyType == 'F')
        {
            blockedSerials = new int[] {166, 214};
            salt = DecodeBase64(bbyqmos.zjpcvcwr(18480));
        }
        else  if (keyType == 'H')
        {
            blockedSerials = new int[] {};
            salt = DecodeBase64(bbyqmos.zjpcvcwr(19326));
        }

        return VerifyKey(trimmed, salt, blockedSerials);
    }

    private string GetAssemblyLocation()
    {
        return System.Reflection.Assembly.GetAssembly(GetType()).Location;
    }

    private static string DecodeBase64(string encoded)
    {
        var bytes = System.Convert.FromBase64String(encoded);
        return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    private static bool VerifyKey(string key, string salt, int[] blockedSerials)
    {
        // The serial is the five characters at indexes 15–19. It is checked before the salt, so a
        // bad serial fails regardless of key type.
        if (IsSerialAllowed(key.Substring(15, 5), blockedSerials) == false)
        {
            return false;
        }
        if (salt.Length == 0)
        {
            return false;
        }

        // The first 21 characters are the signed part, and the remaining 33 form the signature,
        // given the 54-character length checked by zuxoxefi.
        var prefix = key.Substring(0, 21);
        var signature = key.Substring(21);
        var expected = FormatHash(HashBytes(InterleaveSalt(prefix, salt)));
        // T, U and V in the supplied signature are turned into '0' before the case-insensitive
        // comparison, so any of them matches a 0 in the expected text.
        signature = NormalizeSignature(signature.ToCharArray());
        return string.Compare(signature, expected, true) == 0;
    }

    private static byte[] HashBytes(byte[] data)
    {
        // Hashing is delegated to zbbyqmnm.zbarssjh, and FormatHash turns its output into the
        // expected signature text.
        return zbbyqmnm.zbarssjh(data);
    }

    private static string FormatHash(byte[] hash)
    {
        var builder = new System.Text.StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            var b = hash[i];
            // Each byte is formatted with a decoded format string, and a decoded separator follows
            // the eighth byte (index 7).
            builder.Append(b.ToString(bbyqmos.zjpcvcwr(19097)));
            if (i == 7)
            {
                builder.Append(bbyqmos.zjpcvcwr(19075));
            }
        }

        return builder.ToString();
    }

    private static string NormalizeSignature(char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c == 'T' || c == 'U' || c == 'V')
            {
                chars[i] = '0';
            }
        }
        return new string(chars);
    }

    private static byte[] InterleaveSalt(string text, string salt)
    {
        var builder = new System.Text.StringBuilder();
        var i = 0;
        var j = 0;
        // One salt character goes after each text character until the salt runs out, and any extra
        // salt is dropped. Example: text "ABC" with salt "xy" gives "AxByC".
        while (i < text.Length)
        {
            builder.Append(text[i]);
            if (j < salt.Length)
            {
                builder.Append(salt[j]);
                j++;
            }
            i++;
        }
        return System.Text.Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static bool IsSerialAllowed(string digits, int[] blockedSerials)
    {
        for (int i= 0; i < digits.Length; i++)
        {
            // Any non-digit, including a sign, is rejected here, so int.Parse below only ever sees
            // plain digits.
            if (digits[i] < '0' || digits[i] > '9')
            {
                return false;
            }
        }
        var serial = int.Parse(digits);

        // Together with the next check, only serials 1 through 3000 are accepted. For example,
        // "00000" parses to 0 and is rejected.
        if (serial > 3000)
        {
            return false;
        }

        if (serial <= 0)
        {
            return false;
        }

        for (int i = 0; i < blockedSerials.Length; i++)
        {
            if (MatchesSerial(serial, blockedSerials[i]) == true)
            {
                return false;
            }
        }
        return true;
    }

    private static bool MatchesSerial(int serial, int entry)
    {
        // Values up to 65535 name a single serial. Larger values hold an inclusive range, with the
        // lower bound in the high 16 bits and the upper bound in the low 16 bits.
        if ( entry <= 65535)
        {
            return serial == entry;
        }

        var upperBound = entry & 65535;
        var lowerBound = (entry >> 16) & 65535;
        if (serial < lowerBound)
        {
            return false;
        }

        if (serial <= upperBound)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps hash strings, in the form produced by ComputeKeyHash, to month offsets 0–119.
    /// CheckTimedKey counts these offsets from its base date to place each key's window.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, int> TimedKeys = new System.Collections.Generic.Dictionary<string, int> { {bbyqmos.zjpcvcwr(19139),0}, {bbyqmos.zjpcvcwr(30176),1}, {bbyqmos.zjpcvcwr(29911),2}, {bbyqmos.zjpcvcwr(29753),3}, {bbyqmos.zjpcvcwr(30692),4}, {bbyqmos.zjpcvcwr(29643),5}, {bbyqmos.zjpcvcwr(32592),6}, {bbyqmos.zjpcvcwr(32423),7}, {bbyqmos.zjpcvcwr(32398),8}, {bbyqmos.zjpcvcwr(32469),9}, {bbyqmos.zjpcvcwr(32316),10}, {bbyqmos.zjpcvcwr(32259),11}, {bbyqmos.zjpcvcwr(32362),12}, {bbyqmos.zjpcvcwr(31153),13}, {bbyqmos.zjpcvcwr(31128),14}, {bbyqmos.zjpcvcwr(31170),15}, {bbyqmos.zjpcvcwr(24589),16}, {bbyqmos.zjpcvcwr(25464),17}, {bbyqmos.zjpcvcwr(28496),18}, {bbyqmos.zjpcvcwr(28327),19}, {bbyqmos.zjpcvcwr(28302),20}, {bbyqmos.zjpcvcwr(28373),21}, {bbyqmos.zjpcvcwr(28170),22}, {bbyqmos.zjpcvcwr(28241),23}, {bbyqmos.zjpcvcwr(27064),24}, {bbyqmos.zjpcvcwr(27023),25}, {bbyqmos.zjpcvcwr(27094),26}, {bbyqmos.zjpcvcwr(26941),27}, {bbyqmos.zjpcvcwr(26884),28}, {bbyqmos.zjpcvcwr(26959),29}, {bbyqmos.zjpcvcwr(26742),30}, {bbyqmos.zjpcvcwr(27556),31}, {bbyqmos.zjpcvcwr(27624),32}, {bbyqmos.zjpcvcwr(5896),33}, {bbyqmos.zjpcvcwr(5983),34}, {bbyqmos.zjpcvcwr(5798),35}, {bbyqmos.zjpcvcwr(5773),36}, {bbyqmos.zjpcvcwr(5844),37}, {bbyqmos.zjpcvcwr(5691),38}, {bbyqmos.zjpcvcwr(5727),39}, {bbyqmos.zjpcvcwr(4502),40}, {bbyqmos.zjpcvcwr(4786),41}, {bbyqmos.zjpcvcwr(4761),42}, {bbyqmos.zjpcvcwr(4832),43}, {bbyqmos.zjpcvcwr(4663),44}, {bbyqmos.zjpcvcwr(4693),45}, {bbyqmos.zjpcvcwr(7630),46}, {bbyqmos.zjpcvcwr(7445),47}, {bbyqmos.zjpcvcwr(7548),48}, {bbyqmos.zjpcvcwr(7491),49}, {bbyqmos.zjpcvcwr(7338),50}, {bbyqmos.zjpcvcwr(7420),51}, {bbyqmos.zjpcvcwr(7361),52}, {bbyqmos.zjpcvcwr(7208),53}, {bbyqmos.zjpcvcwr(7295),54}, {bbyqmos.zjpcvcwr(7238),55}, {bbyqmos.zjpcvcwr(7725),56}, {bbyqmos.zjpcvcwr(7796),57}, {bbyqmos.zjpcvcwr(7771),58}, {bbyqmos.zjpcvcwr(6529),59}, {bbyqmos.zjpcvcwr(6632),60}, {bbyqmos.zjpcvcwr(6463),61}, {bbyqmos.zjpcvcwr(6406),62}, {bbyqmos.zjpcvcwr(6509),63}, {bbyqmos.zjpcvcwr(6324),64}, {bbyqmos.zjpcvcwr(6391),65}, {bbyqmos.zjpcvcwr(6366),66}, {bbyqmos.zjpcvcwr(6176),67}, {bbyqmos.zjpcvcwr(6231),68}, {bbyqmos.zjpcvcwr(7102),69}, {bbyqmos.zjpcvcwr(7045),70}, {bbyqmos.zjpcvcwr(7148),71}, {bbyqmos.zjpcvcwr(6963),72}, {bbyqmos.zjpcvcwr(6938),73}, {bbyqmos.zjpcvcwr(7005),74}, {bbyqmos.zjpcvcwr(6802),75}, {bbyqmos.zjpcvcwr(6905),76}, {bbyqmos.zjpcvcwr(6848),77}, {bbyqmos.zjpcvcwr(6679),78}, {bbyqmos.zjpcvcwr(6782),79}, {bbyqmos.zjpcvcwr(6725),80}, {bbyqmos.zjpcvcwr(1452),81}, {bbyqmos.zjpcvcwr(1523),82}, {bbyqmos.zjpcvcwr(1498),83}, {bbyqmos.zjpcvcwr(1313),84}, {bbyqmos.zjpcvcwr(1288),85}, {bbyqmos.zjpcvcwr(1375),86}, {bbyqmos.zjpcvcwr(1190),87}, {bbyqmos.zjpcvcwr(1165),88}, {bbyqmos.zjpcvcwr(1236),89}, {bbyqmos.zjpcvcwr(1083),90}, {bbyqmos.zjpcvcwr(1026),91}, {bbyqmos.zjpcvcwr(1129),92}, {bbyqmos.zjpcvcwr(1968),93}, {bbyqmos.zjpcvcwr(1927),94}, {bbyqmos.zjpcvcwr(2030),95}, {bbyqmos.zjpcvcwr(1845),96}, {bbyqmos.zjpcvcwr(1820),97}, {bbyqmos.zjpcvcwr(1891),98}, {bbyqmos.zjpcvcwr(1866),99}, {bbyqmos.zjpcvcwr(1681),100}, {bbyqmos.zjpcvcwr(1610),101}, {bbyqmos.zjpcvcwr(492),102}, {bbyqmos.zjpcvcwr(307),103}, {bbyqmos.zjpcvcwr(282),104}, {bbyqmos.zjpcvcwr(321),105}, {bbyqmos.zjpcvcwr(168),106}, {bbyqmos.zjpcvcwr(255),107}, {bbyqmos.zjpcvcwr(198),108}, {bbyqmos.zjpcvcwr(12),109}, {bbyqmos.zjpcvcwr(956),110}, {bbyqmos.zjpcvcwr(910),111}, {bbyqmos.zjpcvcwr(976),112}, {bbyqmos.zjpcvcwr(809),113}, {bbyqmos.zjpcvcwr(880),114}, {bbyqmos.zjpcvcwr(839),115}, {bbyqmos.zjpcvcwr(686),116}, {bbyqmos.zjpcvcwr(757),117}, {bbyqmos.zjpcvcwr(732),118}, {bbyqmos.zjpcvcwr(547),119} };
}
