/*
 * Expands the template in Text into LastValue. %X letter tokens format either the stored time or
 * the counter index, %(name) asks UserRuleGenerator for a value, \% yields a literal percent, and
 * all other text is copied unchanged. The base class's DoGetNextValue drives UpdateNextValue. A
 * preUpdate call refreshes the time, and the counter advances only when peek and preUpdate are
 * both false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OBNELIN.Marker.Common.TextGenerator
{
    public class CustomTextGenerator : BaseIncrementalTextGenerator
    {
        private int _minDigits;
        /// <summary>
        /// Holds the construction time until a preUpdate call or the Time setter replaces it. Every
        /// letter token except 'O' formats this value.
        /// </summary>
        private DateTime _time = DateTime.Now;

        // <Token, ResultAction>
        private readonly Dictionary<char, Func<object, string>> _tokens = new Dictionary<char, Func<object, string>>
        {
            // ddd
            {'A', x => ((DateTime)x).ToString("ddd", CultureInfo.InvariantCulture) },
            // MMM
            {'B', x => ((DateTime)x).ToString("MMM", CultureInfo.InvariantCulture) },
            // MM/dd/yyyy HH:mm
            {'C', x => ((DateTime)x).ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture) },
            // MM/dd/yyyy
            {'c', x => ((DateTime)x).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)},
            // dd
            {'D', x => ((DateTime)x).ToString("dd", CultureInfo.InvariantCulture)},
            // HH
            {'H', x => ((DateTime)x).ToString("HH", CultureInfo.InvariantCulture)},
            // hh
            {'h', x => ((DateTime)x).ToString("hh", CultureInfo.InvariantCulture)},
            // 001 - 366
            {'J', x => ((DateTime)x).DayOfYear.ToString("000", CultureInfo.InvariantCulture)},
            // [Just Value if less or equal 9] O N D [Number if else]
            {'K', x => ((DateTime)x).Month switch
                {
                    10 => "O",
                    11 => "N",
                    12 => "D",
                    _ => (((DateTime)x).Month).ToString(CultureInfo.InvariantCulture)
                    }
            },
            // ex: 2022 -> "2"
            {'L', x => (((DateTime)x).Year).ToString(CultureInfo.InvariantCulture).Substring(3)},
            // MM
            {'M', x => ((DateTime)x).Month.ToString("00", CultureInfo.InvariantCulture)},
            // mm
            {'N', x => ((DateTime)x).Minute.ToString("00", CultureInfo.InvariantCulture)},
            // ss
            {'F', x => ((DateTime)x).Second.ToString("00", CultureInfo.InvariantCulture)},

            // Order
            {'O', x => x.ToString()},
            // PM, AM
            {'P', x => ((DateTime)x).ToString("tt", CultureInfo.InvariantCulture)},
            // HH:mm
            {'T', x => ((DateTime)x).ToString("HH:mm", CultureInfo.InvariantCulture)},
            // HH:mm:ss
            {'t', x => ((DateTime)x).ToString("HH:mm:ss", CultureInfo.InvariantCulture)},
            // '1' - '7' : Sun - Sat
            {'W', x => ((int)((DateTime)x).DayOfWeek + 1).ToString()},
            // '1' - '7' : Mon - Sun
            {'w', x => (((DateTime) x).DayOfWeek == DayOfWeek.Sunday ? 7 : (int)((DateTime)x).DayOfWeek).ToString()},
            // yy
            {'Y', x => ((DateTime)x).ToString("yy", CultureInfo.InvariantCulture)},
        };

        /// <summary>
        /// Receives the text inside %(name). If the delegate is null or returns null, nothing is
        /// appended for that token.
        /// </summary>
        public Func<string, string> UserRuleGenerator { get; set; }
        public string Text { get; set; }
        public override int MinDigits
        {
            get => _minDigits;
            set
            {
                _minDigits = value;
                // Replaces the 'O' formatter so the counter is zero-padded to this many digits.
                // For example, MinDigits 3 builds the format "000", and index 7 becomes "007".
                _tokens['O'] = x => ((long)x).ToString(GetFormatString());
            }
        }

        public DateTime Time
        {
            get => _time;
            set => _time = value;
        }

        public CustomTextGenerator()
        {
            // These four are added here rather than in the field initializer because they call an
            // instance method, which a field initializer may not reference. S and s pad the week
            // number to two digits.
            _tokens.Add('R', x => (GetIso8601WeekOfYear((DateTime)x, true)).ToString());
            _tokens.Add('r', x => (GetIso8601WeekOfYear((DateTime)x, false)).ToString());
            _tokens.Add('S', x => (GetIso8601WeekOfYear((DateTime)x, true)).ToString("00", CultureInfo.InvariantCulture));
            _tokens.Add('s', x => (GetIso8601WeekOfYear((DateTime)x, false)).ToString("00", CultureInfo.InvariantCulture));
        }

        protected override void UpdateNextValue(bool peek, bool preUpdate, Guid? simulationID, bool isForced)
        {
            // The time refresh happens before the null-Text check, so a preUpdate call updates the
            // time even when there is no template.
            if (preUpdate) _time = DateTime.Now;
            if (Text == null) return;

            // Text 에서 원하 시간(T), 실제 인덱스(O), 실제 시간(t) 파악
            var time = _time;
            string text = Text;
            // Passing true whenever peek or preUpdate is set means neither of those calls consumes
            // a counter step.
            var currentIndex = GetCurrentIndex(peek || preUpdate);

            // token 문자열 또는 일반 문자열로 나누어 토큰 리스트 생성 후 리턴될 문자열 완성
            // The '%' chars which start tokens are case sensitive
            var tokens = Regex.Split(text, @"(%\(\w+\)|\\%|%[A-Za-z])");
            var sb = new StringBuilder();

            foreach (var token in tokens)
            {
                if (string.IsNullOrEmpty(token))
                    continue;

                // Token or variable
                if (Regex.IsMatch(token, @"^(%\(\w+\)|%[A-Za-z])\z"))
                {
                    // The piece is either %(name) or % followed by one letter. A letter with no
                    // entry in _tokens is dropped from the output entirely.
                    var match = Regex.Match(token, @"%\((\w+)\)");
                    if (match.Success)
                    {
                        var variableName = match.Groups[1].Value;
                        var variableValue = UserRuleGenerator?.Invoke(variableName);
                        sb.Append(variableValue);
                    }
                    else
                    {
                        var c = token[1];
                        if (!_tokens.ContainsKey(c))
                            continue;

                        // Only 'O' receives the boxed long index. Every other formatter casts its
                        // argument to DateTime.
                        var param = c == 'O' ? currentIndex : (object)time;
                        sb.Append(_tokens[c](param));
                    }
                }
                else
                {
                    // A % that is followed by neither a letter nor "(name)" falls through to here
                    // and is copied as plain text.
                    sb.Append(token == @"\%" ? "%" : token);
                }
            }

            LastValue = sb.ToString();
        }

        // Calculate ISO 8601 week of year
        // https://weeknumber.net/how-to/c-sharp
        private int GetIso8601WeekOfYear(DateTime time, bool startMonday)
        {
            var day = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            // With startMonday, a Monday to Wednesday is shifted to that week's Thursday, so a
            // late-December day can count as week 1 of the next year under the ISO rule. Without
            // it, the calendar's raw FirstFourDayWeek number is used, and that number can be 53
            // for the same day.
            if (startMonday && (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday))
            {
                time = time.AddDays(3);
            }

            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        public override TextGeneratorType Type => TextGeneratorType.Custom;
    }
}
