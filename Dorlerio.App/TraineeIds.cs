/*
 * Suggests trainee IDs made of a name's initials followed by an optional yyMMdd birth date,
 * appending "-2", "-3" and so on until the ID is free among the taken IDs, compared
 * case-insensitively. Initialism reads the name one character at a time. A leading Hangul surname
 * found in Surnames maps through that table, other Hangul syllables decompose through Initials and
 * Vowels, and ASCII letters count only at the start of a word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dorlerio.App {
    public static class TraineeIds {
        // 두벌식 초성(19) · 중성(21) 순서의 로마자 머리글자 표. 초성 ㅇ은 '\0'(중성으로 대신).
        private const string Initials = "GKNDTRMBPSS\0JJCKTPH";
        private const string Vowels = "AAYYEEYYOWWOYUWWWYEUI";
        /// <summary>
        /// This table is consulted only while inSurname is true, which ends at the first Hangul
        /// syllable.
        /// </summary>
        private static readonly Dictionary<char, char> Surnames = new Dictionary<char, char>
        {
            {'김','K'},{'고','K'},{'강','K'},{'구','K'},{'곽','K'},{'권','K'},{'금','K'},{'기','K'},{'길','K'},{'공','K'},
            {'이','L'},{'임','L'},{'림','L'},
            {'박','P'},
            {'류','R'},
            {'노','N'},
            {'최','C'}
        };

        /// <summary>성명 두음문자 + 생년월일(yymmdd). 이니셜이 없으면 빈 문자열,
        /// 이미 쓰인 ID와 겹치면 "-2", "-3" … 을 붙인다.</summary>
        public static string Suggest(string name, DateTime? birth, IEnumerable<string> taken) {
            string suggestion = Initialism(name);
            if (suggestion.Length == 0) return "";
            if (birth != null) suggestion += birth.Value.ToString("yyMMdd", CultureInfo.InvariantCulture);
            // A null taken list counts as empty, and "ab1" and "AB1" count as the same ID.
            HashSet<string> used = new HashSet<string>(taken ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(suggestion)) return suggestion;
            // The first free suffix wins. If X and X-2 are both taken, the result is X-3.
            for (int n = 2; ; n++) if (!used.Contains(suggestion + "-" + n)) return suggestion + "-" + n;
        }

        /// <summary>이니셜 — 한국어 관례: 성은 표에 따라(김→K 등), 이름은 음절마다 초성(ㅇ이면 중성), 영문은 단어 첫 글자.</summary>
        public static string Initialism(string name) {
            StringBuilder buffer = new StringBuilder();
            // The first Hangul character clears inSurname whether or not it matched the table,
            // while ASCII letters and separators leave it unchanged.
            bool wordStart = true, inSurname = true;
            string source = (name ?? "").Trim();
            for (int i = 0; i < source.Length; i++) {
                char c = source[i];
                if (inSurname && Surnames.TryGetValue(c, out char surname)) {
                    buffer.Append(surname);
                    inSurname = false;
                    wordStart = false;
                } else if (c >= 0xAC00 && c <= 0xD7A3) {
                    inSurname = false;
                    // Unicode Hangul syllables run in blocks of 588 (21 medials × 28 finals) per
                    // initial. For code 1200, 1200 / 588 = 2 is the initial index, and 1200 % 588
                    // / 28 = 0 is the medial index.
                    int code = c - 0xAC00;
                    char initial = Initials[code / 588];
                    buffer.Append(initial != '\0' ? initial : Vowels[code % 588 / 28]);
                    wordStart = false;
                } else if (char.IsLetter(c) && c < 128) {
                    if (wordStart) buffer.Append(char.ToUpperInvariant(c));
                    wordStart = false;
                } else {
                    // Any other character, such as a space, hyphen, digit or non-ASCII letter,
                    // adds nothing and starts a new word.
                    wordStart = true;
                }
            }
            return buffer.ToString();
        }
    }
}
