/*
 * Event argument types: one carries the id of a PSO whose send progress changed, the other the new
 * sender state, each set once in its constructor.
 */
using SolteTia.Enums;
using System;

namespace MELVILIA.AIS.App
{
    internal class OnPsoSentProgressChangedEventArgs : EventArgs
    {
        public OnPsoSentProgressChangedEventArgs(int psoId)
        {
            PsoId = psoId;
        }

        public int PsoId { get; }
    }

    internal sealed class OnSenderStateChangedEventArgs : EventArgs
    {
        public OnSenderStateChangedEventArgs(SenderStateKind state)
        {
            State = state;
        }

        public SenderStateKind State { get; }
    }
}
