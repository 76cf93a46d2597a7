// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): popups a host reads back.
namespace Resto.Front.Api.InMemory
{
    using System.Collections.Generic;

    using Resto.Front.Api.UI;

    /// <summary>
    /// Shows nothing: keeps each popup as "ERROR message" or "OK title: message".
    /// </summary>
    public sealed class MemoryViewManager : IViewManager
    {
        private readonly List<string> _popups = new List<string>();

        public IReadOnlyList<string> Popups
        {
            get { lock (_popups) return _popups.ToArray(); }
        }

        public void ShowErrorPopup(string message) => Add("ERROR " + message);

        public void ShowOkPopup(string title, string message) => Add("OK " + title + ": " + message);

        private void Add(string popup)
        {
            lock (_popups) _popups.Add(popup);
        }
    }
}
