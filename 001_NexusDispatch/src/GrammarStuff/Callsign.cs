/*
 * Turns a dash-separated callsign into word groups, recognition phrases and audio clip names. Load
 * must run first. GetParts validates and splits the text, reports bad input and falls back to
 * Constants.Callsign, and on success also pushes the accepted text to StatusHandler. GetPhrases
 * and GetAudio then derive their arrays from those same parts. Text ignores this state and asks
 * PlayerHandler for the current callsign.
 */
using IPT.Common.Handlers;
using NexusDispatch.Actions;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;

namespace NexusDispatch.GrammarStuff
{
    internal class Callsign
    {
        /// <summary>
        /// Holds one entry per dash-separated block. A numeric block holds the output of GetDigits,
        /// and a word block holds its lowercase text.
        /// </summary>
        private List<string[]> _parts;
        private string[] _phrases;
        private string[] _audio;

        public string Text
        {
            get { return PlayerHandler.GetCallsign(); }
        }

        public string[] Audio => _audio;

        public string[] Phrases => _phrases;

        public void Load(string callsign)
        {
            _parts = GetParts(callsign);
            _phrases = GetPhrases(_parts);
            _audio = GetAudio(_parts);
        }

        /// <summary>
        /// Number tokens map by size. In the first block, values up to 10 become division clips.
        /// Otherwise, values up to 24 become one beat clip, 25 to 99 split into tens and ones, and
        /// 100 is one clip. Other tokens become GP_UT_ plus the uppercase text. For example,
        /// 1-adam-34 gives GP_DIVISION_1, GP_UT_ADAM, GP_BEAT_30 and GP_BEAT_4. GetDigits never
        /// yields a number above 100.
        /// </summary>
        private static string[] GetAudio(List<string[]> parts)
        {
            List<string> data = new();
            for (int i = 0; i < parts.Count; i++)
            {
                foreach (string value in parts[i])
                {
                    if (int.TryParse(value, out int number))
                    {
                        if (i == 0 && number <= 10)
                        {
                            data.Add($"GP_DIVISION_{(number)}");
                        }
                        else if (number <= 24)
                        {
                            data.Add($"GP_BEAT_{(number)}");
                        }
                        else if (number <= 99)
                        {
                            int remainder;
                            // For 34, DivRem gives 3 with remainder 4, so the tens clip is 30. A
                            // remainder of 0, as in 40, adds no ones clip.
                            int beat = Math.DivRem(number, 10, out remainder) * 10;
                            data.Add($"GP_BEAT_{(beat)}");
                            if (remainder != 0)
                            {
                                data.Add($"GP_BEAT_{(remainder)}");
                            }
                        }
                        else if (number == 100)
                        {
                            data.Add($"GP_BEAT_100");
                        }
                    }
                    else
                    {
                        data.Add($"GP_UT_{(value.ToUpper())}");
                    }
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// Yields every contiguous run of blocks, so n blocks give n(n+1)/2 phrases. For example,
        /// the parts 1, adam and 12 give "1", "1 adam", "1 adam 12", "adam", "adam 12" and "12".
        /// </summary>
        private string[] GetPhrases(List<string[]> parts)
        {
            List<string> data = [];
            for (int i = 0; i < parts.Count; i++)
            {
                List<string> section = [];
                for (int j = i; j < parts.Count; j++)
                {
                    section.Add(String.Join(" ", parts[j]));
                    data.Add(String.Join(" ", section));
                }
            }
            return data.ToArray();
        }

        private string _callsign = Constants.Callsign;

        private List<string[]> GetParts(String input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                BadCallsign(input);
                return GetParts(Constants.Callsign);
            }
            // Empty pieces from doubled dashes are dropped before the count check, so "1--adam"
            // counts as two blocks.
            string[] blocks = input.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            if (blocks.Length < 1 || blocks.Length > 4)
            {
                BadCallsign(input);
                return GetParts(Constants.Callsign);
            }

            List<string[]> parts = [];
            foreach (string block in blocks)
            {
                if (String.IsNullOrWhiteSpace(block))
                {
                    BadCallsign(input);
                    return GetParts(Constants.Callsign);
                }
                else if (int.TryParse(block, out int num))
                {
                    // The 1 to 9999 range keeps GetDigits output to at most two groups below 100
                    // each.
                    if (num <= 0 || num > 9999)
                    {
                        BadCallsign(input);
                        return GetParts(Constants.Callsign);
                    }
                    parts.Add(GetDigits(num));
                }
                else
                {
                    parts.Add([block.ToLower()]);
                }
            }
            Logging.Info($"Setting callsign to {input}");
            // This is reached only after every block has passed its checks.
            StatusHandler.SetCallsign(input, 100);
            return parts;
        }

        private void BadCallsign(string input)
        {
            Logging.Warning($"Invalid callsign {input}, using default: {Constants.Callsign}");
            Rage.Game.DisplaySubtitle($"Invalid callsign: {input}, using default: {Constants.Callsign}");
        }

        /// <summary>
        /// Splits a number the way it is spoken, by hundreds and remainder. For example, 1234 gives
        /// 12 34, 1200 gives 12 hundred, 1205 gives 12 oh 5, and 7 gives 7. The value 100 stays
        /// whole.
        /// </summary>
        private static string[] GetDigits(int value)
        {
            List<string> digits = [];
            if (value == 100)
            {
                digits.Add("100");
            }
            else
            {
                int remainder;
                int hundreds = Math.DivRem(value, 100, out remainder);
                if (hundreds > 0)
                {
                    digits.Add(hundreds.ToString());
                }
                if (hundreds > 0 && remainder == 0)
                {
                    digits.Add("hundred");
                }
                else
                {
                    if (hundreds > 0 && remainder < 10)
                    {
                        digits.Add("oh");
                    }
                    digits.Add(remainder.ToString());
                }
            }
            return digits.ToArray();
        }
    }
}
