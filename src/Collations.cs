/*
 * Turns a SQL Server collation ID into a collation name and into a Windows code page, using two
 * static lookups that share no state. Both methods split IDs the same way: 0x0C08 is handled
 * first, a negative ID or one above 0x3ffff is looked up whole in a table of SQL collations, and
 * any other ID is decoded from its low seven bits, which pick a language. CollationNameFromID then
 * adds suffixes from flag bits, while CodePageFromID ignores them. IDs that cannot be mapped give
 * an empty string or 0.
 */
namespace Quest.DatabaseReader.SqlServer.PL
{
    //Sql_Server_2000\Sortkeys.htm#_Toc425307171
    /// <summary>
    /// SQL Server collation functions
    /// </summary>
    public static class Collations
    {
        /// <summary>
        /// Returns the MSSQL collation name for given id
        /// Mostly copied from http://msdn.microsoft.com/en-us/library/aa174903(SQL.80).aspx#Toc33107228
        /// See also http://msdn.microsoft.com/en-us/library/ms175385(v=SQL.110).aspx
        /// </summary>
        public static string CollationNameFromID(int collationId)
        {
            // The name is built in two steps: the language switch sets this base name or returns
            // empty, then the flag tests append suffixes or return empty, so it is always assigned
            // before use.
            string collationName;

            // handle some special cases
            switch (collationId)
            {
                // This check must come before the Windows decoding, because 0x0C08 has the 0x400
                // bit set and would otherwise return an empty string from the binary-sorting test.
                case 0x00000C08:
                    return "UNICODE_CODEPOINT";
            }

            // sql server collation (same as prior version)
            // see https://technet.microsoft.com/en-us/library/ms180175(v=sql.105).aspx
            if (collationId > 0x3ffff || collationId < 0)
            {
                // Here the whole ID is the key, not its bits, so an ID matching no row falls to
                // the default; negative values are IDs whose top bit is set when the 32 bits are
                // read as unsigned.
                switch (collationId) {
                    case -2130657254: return "SQL_Latin1_General_CP1254_CS_AS";
                    case -2113875942: return "SQL_Latin1_General_CP1254_CI_AS";
                    case -1996439544: return "SQL_Latin1_General_CP1255_CS_AS";
                    case -1979658232: return "SQL_Latin1_General_CP1255_CI_AS";
                    case -1862221816: return "SQL_Latin1_General_CP1256_CS_AS";
                    case -1845440504: return "SQL_Latin1_General_CP1256_CI_AS";
                    case -1728004088: return "SQL_Latin1_General_CP1257_CS_AS";
                    case -1711222776: return "SQL_Latin1_General_CP1257_CI_AS";
                    case -1694449635: return "SQL_Estonian_CP1257_CS_AS";
                    case -1677668323: return "SQL_Estonian_CP1257_CI_AS";
                    case -1660895202: return "SQL_Latvian_CP1257_CS_AS";
                    case -1644113890: return "SQL_Latvian_CP1257_CI_AS";
                    case -1627340769: return "SQL_Lithuanian_CP1257_CS_AS";
                    case -1610559457: return "SQL_Lithuanian_CP1257_CI_AS";
                    case -1224683515: return "SQL_Danish_Pref_CP1_CI_AS";
                    case -1207906294: return "SQL_SwedishPhone_Pref_CP1_CI_AS";
                    case -1191129078: return "SQL_SwedishStd_Pref_CP1_CI_AS";
                    case -1174351858: return "SQL_Icelandic_Pref_CP1_CI_AS";
                    case -771702776: return "SQL_EBCDIC037_CP1_CS_AS";
                    case -754925527: return "SQL_EBCDIC273_CP1_CS_AS";
                    case -738148347: return "SQL_EBCDIC277_CP1_CS_AS";
                    case -721371126: return "SQL_EBCDIC278_CP1_CS_AS";
                    case -704593912: return "SQL_EBCDIC280_CP1_CS_AS";
                    case -687816664: return "SQL_EBCDIC284_CP1_CS_AS";
                    case -671039480: return "SQL_EBCDIC285_CP1_CS_AS";
                    case -654262261: return "SQL_EBCDIC297_CP1_CS_AS";
                    // Positive IDs also reach this table, but only when they exceed 0x3ffff; an ID
                    // from 0 to 0x3ffff is never looked up here and always goes through the bit
                    // decoding below.
                    case 503318536: return "SQL_Latin1_General_CP437_BIN2";
                    case 503382024: return "SQL_Latin1_General_CP437_BIN";
                    case 520142856: return "SQL_Latin1_General_CP437_CS_AS";
                    case 536924168: return "SQL_Latin1_General_CP437_CI_AS";
                    case 553701384: return "SQL_Latin1_General_Pref_CP437_CI_AS";
                    case 570486792: return "SQL_Latin1_General_CP437_CI_AI";
                    case 671090696: return "SQL_Latin1_General_CP850_BIN2";
                    case 671154184: return "SQL_Latin1_General_CP850_BIN";
                    case 687915016: return "SQL_Latin1_General_CP850_CS_AS";
                    case 704696328: return "SQL_Latin1_General_CP850_CI_AS";
                    case 721473544: return "SQL_Latin1_General_Pref_CP850_CI_AS";
                    case 738258952: return "SQL_Latin1_General_CP850_CI_AI";
                    case 822136840: return "SQL_1xCompat_CP850_CI_AS";
                    case 855687176: return "SQL_Latin1_General_CP1_CS_AS";
                    case 872468488: return "SQL_Latin1_General_CP1_CI_AS";
                    case 889245704: return "SQL_Latin1_General_Pref_CP1_CI_AS";
                    case 906031112: return "SQL_Latin1_General_CP1_CI_AI";
                    case 922796040: return "SQL_AltDiction_CP850_CS_AS";
                    case 939577352: return "SQL_AltDiction_Pref_CP850_CI_AS";
                    case 956362760: return "SQL_AltDiction_CP850_CI_AI";
                    case 973131786: return "SQL_Scandinavian_Pref_CP850_CI_AS";
                    case 989904906: return "SQL_Scandinavian_CP850_CS_AS";
                    case 1006686218: return "SQL_Scandinavian_CP850_CI_AS";
                    case 1023463432: return "SQL_AltDiction_CP850_CI_AS";
                    case 1359003656: return "SQL_Latin1_General_CP1250_CS_AS";
                    case 1375784968: return "SQL_Latin1_General_CP1250_CI_AS";
                    case 1392558084: return "SQL_Czech_CP1250_CS_AS";
                    case 1409339396: return "SQL_Czech_CP1250_CI_AS";
                    case 1426112525: return "SQL_Hungarian_CP1250_CS_AS";
                    case 1442893837: return "SQL_Hungarian_CP1250_CI_AS";
                    case 1459666963: return "SQL_Polish_CP1250_CS_AS";
                    case 1476448275: return "SQL_Polish_CP1250_CI_AS";
                    case 1493221396: return "SQL_Romanian_CP1250_CS_AS";
                    case 1510002708: return "SQL_Romanian_CP1250_CI_AS";
                    case 1526775830: return "SQL_Croatian_CP1250_CS_AS";
                    case 1543557142: return "SQL_Croatian_CP1250_CI_AS";
                    case 1560330263: return "SQL_Slovak_CP1250_CS_AS";
                    case 1577111575: return "SQL_Slovak_CP1250_CI_AS";
                    case 1593884700: return "SQL_Slovenian_CP1250_CS_AS";
                    case 1610666012: return "SQL_Slovenian_CP1250_CI_AS";
                    case 1761656840: return "SQL_Latin1_General_CP1251_CS_AS";
                    case 1778438152: return "SQL_Latin1_General_CP1251_CI_AS";
                    case 1795211291: return "SQL_Ukrainian_CP1251_CS_AS";
                    case 1811992603: return "SQL_Ukrainian_CP1251_CI_AS";
                    case 1895874568: return "SQL_Latin1_General_CP1253_CS_AS";
                    case 1912655880: return "SQL_Latin1_General_CP1253_CI_AS";
                    case 2013315080: return "SQL_MixDiction_CP1253_CS_AS";
                    case 2046869512: return "SQL_AltDiction2_CP1253_CS_AS";
                    case 2080436232: return "SQL_Latin1_General_CP1253_CI_AI";
                    
                    // An unknown SQL collation ID gives an empty string, the same result as an
                    // undecodable Windows ID, so callers cannot tell the two apart from the return
                    // value.
                    default:
                        return string.Empty;
                }
            }

            // windows collation, see http://msdn.microsoft.com/en-us/library/aa174903(SQL.80).aspx#Toc33107228
            switch (collationId & 0x7f)
            {
                // Only the low seven bits pick the language; for example 0x3008 & 0x7f is 8,
                // giving "Latin1_General" as the base.
                case 1: collationName = "Arabic"; break;
                case 3: collationName = "Chinese_Taiwan_Stroke"; break;
                case 4: collationName = "Czech"; break;
                case 5: collationName = "Danish_Norwegian"; break;
                case 7: collationName = "Greek"; break;
                case 8: collationName = "Latin1_General"; break;
                case 9: collationName = "Traditional_Spanish"; break;
                case 10: collationName = "Finnish_Swedish"; break;
                case 11: collationName = "French"; break;
                case 12: collationName = "Hebrew"; break;
                case 13: collationName = "Hungarian"; break;
                case 14: collationName = "Icelandic"; break;
                case 16: collationName = "Japanese"; break;
                case 17: collationName = "Korean_Wansung"; break;
                case 19: collationName = "Polish"; break;
                case 20: collationName = "Romanian"; break;
                case 21: collationName = "Cyrillic_General"; break;
                case 22: collationName = "Croatian"; break;
                case 23: collationName = "Slovak"; break;
                case 24: collationName = "Albanian"; break;
                case 25: collationName = "Thai"; break;
                case 26: collationName = "Turkish"; break;
                case 27: collationName = "Ukrainian"; break;
                case 28: collationName = "Slovenian"; break;
                case 29: collationName = "Estonian"; break;
                case 30: collationName = "Latvian"; break;
                case 31: collationName = "Lithuanian"; break;
                case 32: collationName = "Vietnamese"; break;
                case 33: collationName = "Macedonian"; break;
                case 34: collationName = "Hindi"; break;
                case 36: collationName = "Chinese_PRC"; break;
                case 39: collationName = "Lithuanian_Classic"; break;
                case 40: collationName = "Modern_Spanish"; break;
                case 41: collationName = "German_PhoneBook"; break;
                case 42: collationName = "Hungarian_Technical"; break;
                case 43: collationName = "Japanese_Unicode"; break;
                case 44: collationName = "Korean_Wansung_Unicode"; break;
                case 45: collationName = "Georgian_Modern_Sort"; break;
                case 46: collationName = "Chinese_PRC_Stroke"; break;
                case 47: collationName = "Chinese_Taiwan_Bopomofo"; break;
                case 48: collationName = "Japanese_90"; break;
                case 49: collationName = "Chinese_PRC_90"; break;
                case 50: collationName = "Chinese_PRC_Stroke_90"; break;
                case 51: collationName = "Chinese_Taiwan_Bopomofo_90"; break;
                case 52: collationName = "Chinese_Taiwan_Stroke_90"; break;
                case 53: collationName = "Indic_General_90"; break;
                case 54: collationName = "Azeri_Latin_90"; break;
                case 55: collationName = "Kazakh_90"; break;
                case 56: collationName = "Uzbek_Latin_90"; break;
                case 57: collationName = "Tatar_90"; break;
                case 58: collationName = "Macedonian_FYROM_90"; break;
                case 59: collationName = "Syriac_90"; break;
                case 60: collationName = "Divehi_90"; break;
                case 61: collationName = "Azeri_Cyrillic_90"; break;
                case 62: collationName = "Chinese_Hong_Kong_Stroke_90"; break;

                // Language values with no case, such as 2, 6, 15 or 63, fall to the default.
                case 64: collationName = "Korean_90"; break;
                // Returning here skips the flag tests entirely, so an unknown language never
                // yields a suffix-only name.
                default: return string.Empty;
            }
            // The mask keeps bits 0x400 through 0x10000; bits 0x80 to 0x200 and 0x20000 lie
            // outside both this mask and the language mask, so they never change the name.
            int flagMask = 0x1fc00;
            // idFlags
            int flags = collationId & flagMask;
            // The tests run in this order, so a set 0x400 bit makes the result empty whatever the
            // other flags are.
            if ((flags & 0x400) != 0)  // binary sorting
                return string.Empty;
            else if ((flags & 0x800) != 0)   // binary code point
            {
                // The BIN2 suffix is used only when 0x800 is the sole flag bit set; for example
                // 0x0808 gives "Latin1_General_BIN2", while 0x1808 also has 0x1000 set and gives
                // an empty string.
                if (flags != 0x800) return string.Empty;
                collationName += "_BIN2";
            }
            else if ((flags & 0x10000) != 0)  // traditional binary
            {
                // The same exact-match rule holds for traditional binary: 0x10008 gives
                // "Latin1_General_BIN", while any extra flag bit alongside 0x10000 gives an empty
                // string.
                if (flags != 0x10000) return string.Empty;
                collationName += "_BIN";
            }
            else
            {
                // Without a binary flag, each of four bits adds one suffix; for example 0x3008 has
                // 0x1000 and 0x2000 set and 0x4000 and 0x8000 clear, giving
                // "Latin1_General_CI_AI_KS_WS".
                if ((collationId & 0x1000) != 0) collationName += "_CI";
                else                       collationName += "_CS";
                if ((collationId & 0x2000) != 0) collationName += "_AI";
                else                       collationName += "_AS";
                // The last two tests are inverted: _KS and _WS are added when their bit is clear,
                // so 0xD008, with 0x8000, 0x4000 and 0x1000 set, gives "Latin1_General_CI_AS".
                if ((collationId & 0x4000) == 0) collationName += "_KS";
                if ((collationId & 0x8000) == 0) collationName += "_WS";
            }

            // A non-empty result is the language name followed by either _BIN2, _BIN, or a CI/CS
            // and AI/AS pair with optional _KS and _WS.
            return collationName;
        }

        /** returns code page for given id */
        /* CP_1252 * is * W2K * Danish * , * Dutch * , * English * , * Faroese * , * Finnish * , * French * , * German * , * Italian * , * Norwegian - Bokmal * , * Norwegian - Nynorsk * , * Portuguese * , * Spanish * , * Swedish
         *  CP_1250 Czech Hungarian Polish Romanian Croatian Slovak Slovenian
         *  CP_1251 Belarusian Bulgarian Macedonian Russian Serbian Ukrainian
         *  CP_1253 Greek
         *  CP_1256 Arabic
         *  CP_874 Thai
         *  CP_1255 * Hebrew
         *  CP_1254 * Turkish
         *  CP_1257 Estonian Latvian Lithuanian
         *  CP_1258 Vietnamese
         *  CP_949 Korean
         *  CP_936 Chinese(PRC)
         *  CP_950 Chinese(Taiwan)
         *  CP_932 Japanese
         */
        /// <summary>
        /// Returns codepage for given collationID
        /// </summary>
        public static int CodePageFromID(int collationId)
        {
            // The same special ID as in CollationNameFromID; it must be tested first because
            // 0x0C08 & 0x7f is 8, which the Windows branch would map to 1252.
            if (collationId == 0x0C08)
                return 0;

            // The range split matches CollationNameFromID, but no flag bits are checked on either
            // path, so some IDs whose name comes back empty still get a code page here.
            if (collationId > 0x3ffff || collationId < 0)  /* sql server collation */
            {
                // This table is keyed by the same SQL collation IDs as the name table in
                // CollationNameFromID, so an ID added to one should be added to the other to keep
                // name and code page in step.
                switch (collationId) {
                    case -2130657254: return 1254;
                    case -2113875942: return 1254;
                    case -1996439544: return 1255;
                    case -1979658232: return 1255;
                    case -1862221816: return 1256;
                    case -1845440504: return 1256;
                    case -1728004088: return 1257;
                    case -1711222776: return 1257;
                    case -1694449635: return 1257;
                    case -1677668323: return 1257;
                    case -1660895202: return 1257;
                    case -1644113890: return 1257;
                    case -1627340769: return 1257;
                    case -1610559457: return 1257;
                    case -1224683515: return 1252;
                    case -1207906294: return 1252;
                    case -1191129078: return 1252;
                    case -1174351858: return 1252;
                    case -771702776: return 1252;
                    case -754925527: return 1252;
                    case -738148347: return 1252;
                    case -721371126: return 1252;
                    case -704593912: return 1252;
                    case -687816664: return 1252;
                    case -671039480: return 1252;
                    case -654262261: return 1252;
                    case 503318536: return 437;
                    case 503382024: return 437;
                    case 520142856: return 437;
                    case 536924168: return 437;
                    case 553701384: return 437;
                    case 570486792: return 437;
                    case 671090696: return 850;
                    case 671154184: return 850;
                    case 687915016: return 850;
                    case 704696328: return 850;
                    case 721473544: return 850;
                    case 738258952: return 850;
                    case 822136840: return 850;
                    case 855687176: return 1252;
                    case 872468488: return 1252;
                    case 889245704: return 1252;
                    case 906031112: return 1252;
                    case 922796040: return 850;
                    case 939577352: return 850;
                    case 956362760: return 850;
                    case 973131786: return 850;
                    case 989904906: return 850;
                    case 1006686218: return 850;
                    case 1023463432: return 850;
                    case 1359003656: return 1250;
                    case 1375784968: return 1250;
                    case 1392558084: return 1250;
                    case 1409339396: return 1250;
                    case 1426112525: return 1250;
                    case 1442893837: return 1250;
                    case 1459666963: return 1250;
                    case 1476448275: return 1250;
                    case 1493221396: return 1250;
                    case 1510002708: return 1250;
                    case 1526775830: return 1250;
                    case 1543557142: return 1250;
                    case 1560330263: return 1250;
                    case 1577111575: return 1250;
                    case 1593884700: return 1250;
                    case 1610666012: return 1250;
                    case 1761656840: return 1251;
                    case 1778438152: return 1251;
                    case 1795211291: return 1251;
                    case 1811992603: return 1251;
                    case 1895874568: return 1253;
                    case 1912655880: return 1253;
                    case 2013315080: return 1253;
                    case 2046869512: return 1253;
                    case 2080436232: return 1253;

                    // An unknown SQL collation ID gives 0, the same value returned for 0x0C08, so
                    // 0 means only that this table has no code page for the ID.
                    default: return 0;
                }
            }
            else    /* windows collation, see http://msdn.microsoft.com/en-us/library/aa174903(SQL.80).aspx#Toc33107228 */
                switch (collationId & 0x7f)
                {
                    // Only the language bits are read here, so flags such as 0x400 are ignored;
                    // for example 0x0408 returns 1252 although CollationNameFromID returns an
                    // empty string for it.
                    case 1: return 1256;    // Arabic
                    case 3: return 950;     // Chinese_Taiwan_Stroke, Chinese_Taiwan_Bopomofo
                    case 4: return 1250;    // Czech
                    case 5: return 1252;    // Danish_Norwegian
                    case 7: return 1253;    // Greek
                    case 8: return 1252;    // L1_General
                    case 9: return 1252;    // Traditional_Spanish
                    case 10: return 1252;   // Finnish_Swedish
                    case 11: return 1252;   // French
                    case 12: return 1255;   // Hebrew
                    case 13: return 1250;   // Hungarian
                    case 14: return 1252;   // Icelandic
                    case 16: return 932;    // Japanese, Japanese_Unicode
                    case 17: return 949;    // Korean_Wansung, Korean_Wansung_Unicode
                    case 19: return 1250;   // Polish
                    case 20: return 1250;   // Romanian
                    case 21: return 1251;   // Cyrillic_General
                    case 22: return 1250;   // Croatian
                    case 23: return 1250;   // Slovak
                    case 24: return 1250;   // Albanian
                    case 25: return 874;    // Thai
                    case 26: return 1254;   // Turkish
                    case 27: return 1251;   // Ukrainian
                    case 28: return 1250;   // Slovenian
                    case 29: return 1257;      // Estonian
                    case 30: return 1257;      // Latvian
                    case 31: return 1257;      // Lithuanian
                    case 32: return 1258;      // Vietnamese
                    case 33: return 1251;   // Macedonian
                    // Some known languages map to 0 here, as do Indic_General_90, Syriac_90 and
                    // Divehi_90 below, so a 0 result does not by itself show that the ID was
                    // unknown.
                    case 34: return 0;      // Hindi
                    case 36: return 936;    // Chinese_PRC
                    case 39: return 1257;      // Lithuanian_Classic
                    case 40: return 1252;   // Modern_Spanish
                    case 41: return 1252;   // German_PhoneBook
                    case 42: return 1250;   // Hungarian_Technical
                    case 43: return 932;    // Japanese_Unicode
                    case 44: return 949;    // Korean_Wansung_Unicode
                    case 45: return 1252;   // Georgian_Modern_Sort
                    case 46: return 936;    // Chinese_PRC_Stroke
                    case 47: return 950;    // Chinese_Taiwan_Bopomofo
                    case 48: return 932;    // Japanese_90
                    case 49: return 936;    // Chinese_PRC_90
                    case 50: return 936;    // Chinese_PRC_Stroke_90
                    case 51: return 950;    // Chinese_Taiwan_Bopomofo_90
                    case 52: return 950;    // Chinese_Taiwan_Stroke_90
                    case 53: return 0;      // Indic_General_90
                    case 54: return 1254;   // Azeri_Latin_90
                    case 55: return 1251;   // Kazakh_90
                    case 56: return 1254;   // Uzbek_Latin_90 
                    case 57: return 1251;   // Tatar_90
                    case 58: return 1251;   // Macedonian_FYROM_90
                    case 59: return 0;      // Syriac_90
                    case 60: return 0;      // Divehi_90
                    case 61: return 1251;   // Azeri_Cyrillic_90
                    case 62: return 950;    // Chinese_Hong_Kong_Stroke_90

                    case 64: return 949;    // Korean_90

                    // Language values with no case give 0; the case labels here match the language
                    // switch in CollationNameFromID.
                    default: return 0;
                }
        }
    }
}
