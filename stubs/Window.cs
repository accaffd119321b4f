// Stand-in for WPF's System.Windows.Window (PresentationFramework), which Mono does not have.
// It draws nothing: it keeps what is set on it and raises Closed when closed.
using System;

namespace System.Windows
{
    public class Window
    {
        public event EventHandler Closed;

        public string Title { get; set; }

        public object Content { get; set; }

        public void Show()
        {
        }

        public bool Activate()
        {
            return true;
        }

        public void Close()
        {
            if (Closed != null)
            {
                Closed(this, EventArgs.Empty);
            }
        }
    }
}
