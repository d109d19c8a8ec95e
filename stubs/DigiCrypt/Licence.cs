// Stand-in for the maker's DigiCrypt licence library, which cannot be had here.
// It holds only what CLicChecker calls and refuses every licence: ReadLicence throws for any input,
// so NIP and ProgrammSymbol are never filled.
using System;

namespace DigiCrypt
{
    public class Licence
    {
        public string NIP { get; private set; }
        public string ProgrammSymbol { get; private set; }

        public void ReadLicence(string licence)
        {
            throw new InvalidOperationException("DigiCrypt stand-in: every licence is refused");
        }
    }
}
