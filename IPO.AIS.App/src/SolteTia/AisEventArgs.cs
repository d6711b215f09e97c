/*
 * Two immutable event-argument types, each set once in its constructor and read through a get-only
 * property: one carries the numeric id of the PSO whose send progress changed, the other the new
 * SenderStateKind of the sender.
 */
using System;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary> Событие об изменении состояния PsoState </summary>
    internal class OnPsoSentProgressChangedEventArgs : EventArgs
    {
        #region PUBLIC CTOR
        public OnPsoSentProgressChangedEventArgs(int psoId)
        {
            PsoId = psoId;
        }
        #endregion



        #region PUBLIC PROPS
        public int PsoId { get; }
        #endregion
    }


    /// <summary> Событие об изменении состояния SenderState </summary>
    internal sealed class OnSenderStateChangedEventArgs : EventArgs
    {
        #region PUBLIC CTOR
        public OnSenderStateChangedEventArgs(SenderStateKind state)
        {
            State = state;
        }
        #endregion



        #region PUBLIC PROPS
        public SenderStateKind State { get; }
        #endregion
    }

    
}
