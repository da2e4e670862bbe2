namespace DragonWars.Vm
{
    /// <summary>
    /// The host a script talks to. Every answer here is immediate: probes run scripts
    /// synchronously on the main thread, so nothing may wait for the player. Hosts override what
    /// they need.
    /// </summary>
    public class DwNullHost
    {
        private readonly System.Random random = new System.Random();

        public virtual void ClearText()
        {
        }

        public virtual void Print(string text)
        {
        }

        public virtual void PrintTitle(string text)
        {
        }

        /// <summary>Return (0x8D), the key that lets a script go on.</summary>
        public virtual int WaitKey()
        {
            return 0x8D;
        }

        /// <summary>Yes, so a question never stops a script.</summary>
        public virtual bool YesNo()
        {
            return true;
        }

        /// <summary>
        /// The first thing offered, as a key code with bit 7 set: a letter entry's first key, '1'
        /// (0xB1) for a party entry, or Return (0x8D) when nothing is offered.
        /// </summary>
        public virtual int Menu(DwMenuSpec spec)
        {
            foreach (DwMenuEntry entry in spec.Entries)
                return entry.Kind == DwMenuKind.Party ? 0xB1 : 0x80 | entry.Lo;
            return 0x8D;
        }

        public virtual string ReadLine(int maxLen)
        {
            return "";
        }

        public virtual void ShowPicture(int id)
        {
        }

        /// <summary>0 to 65535.</summary>
        public virtual int Random16()
        {
            return random.Next(0, 65536);
        }

        /// <summary>A script wrote a grid cell; the null host keeps no map, so nothing changes.</summary>
        public virtual void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
        {
        }

        /// <summary>False: the VM runs the routine itself.</summary>
        public virtual bool OnFarCall(DwVm vm, DwFarCall call)
        {
            return false;
        }
    }
}
