/*
 * Adapts a DeckLink display mode iterator to IEnumerator so modes can be walked with foreach; each
 * MoveNext pulls the next mode and keeps it as Current.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using DeckLinkApi_Interop;

namespace Welvanix.DisplayLink.Video.Decklink
{
    internal class DisplayModeEnum : IEnumerator<IDeckLinkDisplayMode>
    {
        private IDeckLinkDisplayModeIterator m_displayModeIterator;
        private IDeckLinkDisplayMode m_displayMode;

        public DisplayModeEnum(IDeckLinkDisplayModeIterator displayModeIterator)
        {
            m_displayModeIterator = displayModeIterator;
        }

        IDeckLinkDisplayMode IEnumerator<IDeckLinkDisplayMode>.Current => m_displayMode;

        bool IEnumerator.MoveNext()
        {
            // A null mode from Next is taken as the end of the list; Current is null before the
            // first MoveNext.
            m_displayModeIterator.Next(out m_displayMode);
            return (m_displayMode != null);
        }

        void IDisposable.Dispose()
        {
            // Nothing to do
        }

        object IEnumerator.Current => m_displayMode;

        void IEnumerator.Reset()
        {
            // Reset is unsupported; a fresh walk needs a new enumerator from DeckLinkDevice.
            throw new InvalidOperationException();
        }
    }
}
