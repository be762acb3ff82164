/*
 * Turns ACSPL+ source text into a WPF FlowDocument with one paragraph per line, colouring each
 * token by its kind. Format splits the text into lines, and Tokenize scans each line left to right
 * into (text, kind) pairs. ClassifyIdentifier looks identifiers up in three case-insensitive
 * keyword sets, and GetBrush picks the colour from the dark or light palette. The brushes and
 * keyword sets are static and shared by every document built.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalviNor.ErrorMap.Services
{
    /// <summary>
    /// ACSPL+ 소스코드 신택스 하이라이팅을 RichTextBox FlowDocument로 생성합니다.
    /// 커맨드, 시스템변수, 함수, 주석, 숫자, 문자열에 테마별 색상 적용.
    /// </summary>
    public static class AcsplSyntaxFormatter
    {
        // ── Dark theme (Scope) ──
        private static readonly SolidColorBrush _darkDefault   = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));
        private static readonly SolidColorBrush _darkCommand    = new SolidColorBrush(Color.FromRgb(0x56, 0x9C, 0xD6));
        private static readonly SolidColorBrush _darkVariable   = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
        private static readonly SolidColorBrush _darkFunction   = new SolidColorBrush(Color.FromRgb(0xC5, 0x86, 0xC0));
        private static readonly SolidColorBrush _darkComment    = new SolidColorBrush(Color.FromRgb(0x6A, 0x99, 0x55));
        private static readonly SolidColorBrush _darkNumber     = new SolidColorBrush(Color.FromRgb(0xB5, 0xCE, 0xA8));
        private static readonly SolidColorBrush _darkString     = new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78));

        // ── Light theme ──
        private static readonly SolidColorBrush _lightDefault   = Brushes.Black;
        private static readonly SolidColorBrush _lightCommand    = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0xFF));
        private static readonly SolidColorBrush _lightVariable   = new SolidColorBrush(Color.FromRgb(0x00, 0x64, 0x00));
        private static readonly SolidColorBrush _lightFunction   = new SolidColorBrush(Color.FromRgb(0x80, 0x00, 0x80));
        private static readonly SolidColorBrush _lightComment    = new SolidColorBrush(Color.FromRgb(0x00, 0x80, 0x00));
        private static readonly SolidColorBrush _lightNumber     = new SolidColorBrush(Color.FromRgb(0x80, 0x00, 0x00));
        private static readonly SolidColorBrush _lightString     = new SolidColorBrush(Color.FromRgb(0xA3, 0x15, 0x15));

        /// <summary>
        /// ACSPL+ 소스코드를 FlowDocument로 포맷합니다. 주석, 커맨드, 시스템변수, 함수, 숫자를 색상별로 표시합니다.
        /// </summary>
        public static FlowDocument Format(string code, bool darkMode = true)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                PageWidth = 99999,  // 자동 줄바꿈 방지 → 수평 스크롤 제공
                Foreground = darkMode ? _darkDefault : _lightDefault,
                Background = darkMode ? new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)) : Brushes.White
            };

            // Null or empty input returns the styled but empty document rather than a single blank
            // paragraph.
            if (string.IsNullOrEmpty(code)) return doc;

            // Splitting on '\n' and then trimming a trailing '\r' handles both LF and CRLF text;
            // an empty line still produces an empty paragraph, so vertical spacing is kept.
            foreach (var rawLine in code.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                // Zero margin and a fixed 18-unit line height stack lines evenly like a code
                // editor, instead of using FlowDocument's default spacing between paragraphs.
                var paragraph = new Paragraph { Margin = new Thickness(0), LineHeight = 18 };

                foreach (var (text, type) in Tokenize(line))
                {
                    paragraph.Inlines.Add(new Run(text) { Foreground = GetBrush(type, darkMode) });
                }

                doc.Blocks.Add(paragraph);
            }

            return doc;
        }

        private enum TokenType { Default, Command, Variable, Function, Comment, Number, StringLit }

        /// <summary>
        /// Scans one line using index i. Ordinary characters collect in sb and are flushed as a
        /// Default token just before any special token starts, so the token texts concatenated
        /// always reproduce the line exactly. The checks run in a fixed order: comment, string,
        /// number, identifier, slash command, then plain text.
        /// </summary>
        private static IEnumerable<(string, TokenType)> Tokenize(string line)
        {
            int i = 0;
            int len = line.Length;
            var sb = new StringBuilder();

            while (i < len)
            {
                char c = line[i];

                // 주석: 느낌표 이후 줄 끝까지
                if (c == '!')
                {
                    if (sb.Length > 0) { yield return (sb.ToString(), TokenType.Default); sb.Clear(); }
                    // Everything from '!' to the end of the line is one Comment token, including
                    // any quotes after it. A '!' inside a string that is already open never
                    // reaches this check, because the string branch consumes it.
                    yield return (line.Substring(i), TokenType.Comment);
                    yield break;
                }

                // 문자열 리터럴
                if (c == '"')
                {
                    if (sb.Length > 0) { yield return (sb.ToString(), TokenType.Default); sb.Clear(); }
                    int end = line.IndexOf('"', i + 1);
                    // An unterminated string runs to the end of the line: for "abc with no closing
                    // quote, i=0 and len=4, so end becomes 3 and the token is all four characters.
                    if (end < 0) end = len - 1;
                    yield return (line.Substring(i, end - i + 1), TokenType.StringLit);
                    i = end + 1;
                    continue;
                }

                // 숫자 (정수, 실수, 지수 표기 포함)
                if (char.IsDigit(c) || (c == '-' && i + 1 < len && char.IsDigit(line[i + 1])
                    && (i == 0 || line[i - 1] == ' ' || line[i - 1] == '\t' || line[i - 1] == ',')))
                {
                    // A number starts at a digit, or at a '-' directly followed by a digit when
                    // the '-' begins the line or follows a space, tab or comma. So in "X, -5" the
                    // -5 is one Number token, while in "A-5" the '-' stays plain text and only 5
                    // is a number.
                    if (sb.Length > 0) { yield return (sb.ToString(), TokenType.Default); sb.Clear(); }
                    var numSb = new StringBuilder();
                    // After its first character the number continues through digits, '.', 'e' and
                    // 'E', and takes '+' or '-' only right after an e or E, so 1.5e-3 is one token
                    // while 3-2 splits into 3, '-' and 2.
                    numSb.Append(c); i++;
                    while (i < len && (char.IsDigit(line[i]) || line[i] == '.' || line[i] == 'e' || line[i] == 'E'
                                       || (line[i] == '+' || line[i] == '-') && (line[i - 1] == 'e' || line[i - 1] == 'E')))
                    {
                        numSb.Append(line[i]); i++;
                    }
                    yield return (numSb.ToString(), TokenType.Number);
                    continue;
                }

                // 식별자 (영문 + 숫자 + 언더스코어)
                if (char.IsLetter(c) || c == '_')
                {
                    if (sb.Length > 0) { yield return (sb.ToString(), TokenType.Default); sb.Clear(); }
                    // Identifiers start with a letter or '_' and continue through letters, digits
                    // and '_', so the digit in a name like X1 stays part of the identifier and is
                    // not coloured as a number.
                    var idSb = new StringBuilder();
                    while (i < len && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
                    {
                        idSb.Append(line[i]); i++;
                    }
                    string id = idSb.ToString();
                    yield return (id, ClassifyIdentifier(id));
                    continue;
                }

                // /x 형식 명령
                if (c == '/' && i + 1 < len && char.IsLetterOrDigit(line[i + 1]))
                {
                    // A '/' followed by a letter or digit opens a switch-style token such as /e,
                    // which runs through the following letters and digits and is always coloured
                    // as a Command; a '/' followed by anything else falls through to plain text.
                    if (sb.Length > 0) { yield return (sb.ToString(), TokenType.Default); sb.Clear(); }
                    var swSb = new StringBuilder();
                    swSb.Append(c); i++;
                    while (i < len && char.IsLetterOrDigit(line[i]))
                    {
                        swSb.Append(line[i]); i++;
                    }
                    yield return (swSb.ToString(), TokenType.Command);
                    continue;
                }

                // 그 밖의 일반 문자
                sb.Append(c);
                // Anything else, such as spaces, operators and brackets, is batched into sb so
                // that adjacent plain characters become one Run.
                i++;
            }

            // Flushes plain text left over after the last special token, for example a trailing
            // ')'.
            if (sb.Length > 0)
                yield return (sb.ToString(), TokenType.Default);
        }

        private static TokenType ClassifyIdentifier(string id)
        {
            // The sets use OrdinalIgnoreCase, so go, Go and GO all match. Lookups run in the order
            // commands, variables, functions, so a name added to more than one set takes the
            // earliest kind, and unknown names stay Default.
            if (_commands.Contains(id)) return TokenType.Command;
            if (_variables.Contains(id)) return TokenType.Variable;
            if (_functions.Contains(id)) return TokenType.Function;
            return TokenType.Default;
        }

        private static SolidColorBrush GetBrush(TokenType type, bool darkMode)
        {
            // Default, and any kind without its own case, maps to the theme's default brush.
            if (darkMode)
                return type switch
                {
                    TokenType.Command   => _darkCommand,
                    TokenType.Variable  => _darkVariable,
                    TokenType.Function  => _darkFunction,
                    TokenType.Comment   => _darkComment,
                    TokenType.Number    => _darkNumber,
                    TokenType.StringLit => _darkString,
                    _ => _darkDefault
                };
            else
                return type switch
                {
                    TokenType.Command   => _lightCommand,
                    TokenType.Variable  => _lightVariable,
                    TokenType.Function  => _lightFunction,
                    TokenType.Comment   => _lightComment,
                    TokenType.Number    => _lightNumber,
                    TokenType.StringLit => _lightString,
                    _ => _lightDefault
                };
        }

        // ACSPL+ 커맨드
        private static readonly HashSet<string> _commands = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ERRORMAP1D", "ERRORMAPN1D", "ERRORMAPA1D",
            "ERRORMAP2D", "ERRORMAPN2D", "ERRORMAPA2D",
            "ERRORUNMAP", "ERRORMAPON", "ERRORMAPOFF", "ERRORMAPREP",
            "READ", "WRITE", "BREAK", "COMMUT", "CONNECT",
            "DISABLE", "ENABLE", "ENABLEALL", "FCLEAR", "GO",
            "GROUP", "HALT", "DISP", "IMM", "KILL", "PTP",
            "WAIT", "NURBS", "NPOINT", "TILL", "ENDS", "STOP",
            "ROLL", "LOOP", "END", "WHILE",
            "XSEG", "ARC1", "LINE", "ARC2"
        };

        // ACSPL+ 시스템 변수
        private static readonly HashSet<string> _variables = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "GLOBAL", "LOCAL", "INT", "REAL", "STATIC",
            "AFLAGS", "ENTIME", "ACC", "APOS", "RPOS", "FPOS",
            "FAULT", "VEL", "DEC", "KDEC", "JERK", "EPOS",
            "DECOMP", "RPOSCOMP"
        };

        // ACSPL+ 내장 함수
        private static readonly HashSet<string> _functions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ABS", "ACOS", "ASIN", "ATAN", "GSEG", "TIME"
        };
    }
}
