using System;
using System.Collections;
using System.Collections.Generic;

namespace WelsaLor.Hosts.Fcc
{
    /// <summary>
    /// Breaks a text into lines of at most width characters, at spaces where it can; a word longer
    /// than a line is cut.
    /// </summary>
    public class LineBreaker : IEnumerable<string>
    {
        private readonly string _text;
        private readonly int _width;

        public LineBreaker(string text, int width)
        {
            _text = text ?? "";
            _width = Math.Max(1, width);
        }

        public IEnumerator<string> GetEnumerator()
        {
            string rest = _text.Trim();
            while (rest.Length > _width)
            {
                int cut = rest.LastIndexOf(' ', _width);
                if (cut <= 0)
                    cut = _width;
                yield return rest.Substring(0, cut).TrimEnd();
                rest = rest.Substring(cut).TrimStart();
            }
            if (rest.Length > 0)
                yield return rest;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class MaskUtil
    {
        /// <summary>
        /// Replaces every character of the card number but the first keepFirst and the last keepLast
        /// with the mask character.
        /// </summary>
        public static string GetMaskedPan(string pan, char mask, int keepFirst, int keepLast)
        {
            if (string.IsNullOrEmpty(pan) || pan.Length <= keepFirst + keepLast)
                return pan;
            return pan.Substring(0, keepFirst) + new string(mask, pan.Length - keepFirst - keepLast) + pan.Substring(pan.Length - keepLast);
        }
    }
}
