/*
 * Base of the models shown in bound lists: raises PropertyChanged when a property set through
 * SetProperty changes, so a row follows changes the code makes after binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MLib
{
    public abstract class NotifyModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static long LastTimestamp;

        /// <summary>
        /// The current Unix time in milliseconds, moved on by one where an earlier call already
        /// took it, so every item made in one run gets its own stamp.
        /// </summary>
        protected static long NextTimestamp()
        {
            while (true)
            {
                long last = Interlocked.Read(ref LastTimestamp);
                long next = System.Math.Max(ULib.Utilities.GetLongTimestamp(), last + 1);
                if (Interlocked.CompareExchange(ref LastTimestamp, next, last) == last)
                {
                    return next;
                }
            }
        }
    }
}
