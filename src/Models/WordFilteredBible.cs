/*
 * Wraps a Bible verse for a word search. It records whether the verse text contains the word and,
 * while a search window is attached, builds styled inlines: the verse reference in bold, then the
 * text with the first occurrence of the word on the window's accent brush. Text and ToVerseString
 * come from the base class. Dispose drops the window reference, after which highlighting yields an
 * empty array.
 */
using Avalonia.Controls.Documents;
using Avalonia.Media;
using EvriTro.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTro.Models
{
    internal class WordFilteredBible : FilteredBible, IDisposable
    {
        protected string FilterWord { get; }

        public bool IsMatch { get; }

        private SearchWindow? _parentWindow;

        public WordFilteredBible(Bible bible, string word, SearchWindow? parentWindow) : base(bible)
        {
            FilterWord = word;
            // Ordinal, case-sensitive test, computed once at construction.
            IsMatch = Text.Contains(word);
            _parentWindow = parentWindow;
        }

        private bool IsSubsequence()
        {
            int i = 0, j = 0;

            while (i < Text.Length && j < FilterWord.Length)
            {
                if (Text[i] == FilterWord[j])
                    j++;

                i++;
            }

            return j == FilterWord.Length;
        }

        protected override Inline[] GetHighlightedInlines()
        {
            List<Inline> inlines = [];

            // With no window there are no brushes, so nothing is rendered, not even the reference.
            if (_parentWindow is null)
                return inlines.ToArray();

            inlines.Add(new Run(ToVerseString()) {FontWeight = FontWeight.Bold });

            int startIndex = Text.IndexOf(FilterWord);

            if (startIndex < 0)
            {
                inlines.Add(new Run(Text) { Background = _parentWindow.DefaultBrush , Foreground = _parentWindow.Foreground });
                return inlines.ToArray();
            }

            // Example: text "In the beginning" and word "the" give start 3 and end 6, producing
            // the runs "In ", "the" and " beginning".
            int endIndex = startIndex + FilterWord.Length;
            inlines.Add(new Run(Text.Substring(0, startIndex)) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.ForegroundBrush  });
            inlines.Add(new Run(Text[startIndex..endIndex]) { Background = _parentWindow.AccentBrush, Foreground = _parentWindow.ForegroundBrush  });

            // Skips an empty trailing run when the match ends the text.
            if (endIndex < Text.Length)
                inlines.Add(new Run(Text.Substring(endIndex)) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.ForegroundBrush });

            return inlines.ToArray();
        }

        public void Dispose()
        {
            _parentWindow = null;
        }
    }
}
