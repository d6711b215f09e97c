/*
 * Immutable card index entry of code, ISN and name, set only through the constructor; ToString
 * returns Name, so lists display it.
 */
using System;

namespace SolteTia.TelleNor
{
    [Obsolete("use card model from edpack")]
    public class CardIndexModel
    {
        public CardIndexModel(string dCode, int isn, string name)
        {
            DCode = dCode;
            Isn = isn;
            Name = name;
        }

        public string DCode { get; private set; }
        public int Isn { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
