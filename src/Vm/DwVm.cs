using System;
using System.Collections.Generic;
using System.IO;

namespace DragonWars.Vm
{
    /// <summary>
    /// A script machine over a <see cref="DwData"/>: registers, party memory and working copies of
    /// the data's memory blocks. The game reads and writes these directly; running script code
    /// needs an interpreter, which this program does not have.
    /// </summary>
    public class DwVm
    {
        private const int RegisterCount = 256;
        /// <summary>The maps the scripts know: engine map numbers 0 to 39.</summary>
        private const int MapCount = 40;
        /// <summary>Seven party members of 512 bytes each.</summary>
        private const int PartyBytes = 7 * 512;
        /// <summary>R[86] holds the current map's block, R[87] the current map's number.</summary>
        private const int MapResourceRegister = 86, MapRegister = 87;
        /// <summary>What R[87] holds while no map is loaded; map numbers run 0 to 39.</summary>
        private const byte NoMap = 0xFF;
        /// <summary>The first field of a saved state, so a foreign byte string is refused.</summary>
        private const int StateFormat = 1;

        private const string NoInterpreter = "the scripts' instruction set is not part of this program";

        /// <summary>The host a running script would print to, ask and call out through.</summary>
        private readonly DwNullHost host;
        /// <summary>The working copy of each block in use; the game patches these in place.</summary>
        private readonly Dictionary<int, byte[]> live = new Dictionary<int, byte[]>();
        /// <summary>Blocks put in place of the data's own by ReplaceMem; they outlast Reset.</summary>
        private readonly Dictionary<int, byte[]> installed = new Dictionary<int, byte[]>();
        /// <summary>The loaded map's number, -1 for none.</summary>
        private int mapNo = -1;

        public DwVm(DwData data, DwNullHost host)
        {
            Data = data;
            this.host = host;
            R[MapRegister] = NoMap;
        }

        public DwData Data { get; }

        /// <summary>
        /// The registers. The array is never replaced, since the game reads it from the main
        /// thread while a script waits on its host.
        /// </summary>
        public byte[] R { get; } = new byte[RegisterCount];

        /// <summary>The party's records, 512 bytes a member; never replaced, like <see cref="R"/>.</summary>
        public byte[] PartyMem { get; } = new byte[PartyBytes];

        /// <summary>The most instructions one run may take; the main VM leaves it unlimited.</summary>
        public int MaxSteps { get; set; } = int.MaxValue;

        /// <summary>The accumulator; its low byte names the group when a script calls for a fight.</summary>
        public int A { get; private set; }

        /// <summary>The carry flag, through which a host answers a far call it handled.</summary>
        public bool Carry { get; set; }

        /// <summary>
        /// A clean machine: registers, accumulator, carry and party memory cleared, no map loaded,
        /// and every block back to its pristine contents (or the one ReplaceMem installed).
        /// </summary>
        public void Reset()
        {
            Array.Clear(R, 0, R.Length);
            Array.Clear(PartyMem, 0, PartyMem.Length);
            R[MapRegister] = NoMap;
            A = 0;
            Carry = false;
            mapNo = -1;
            live.Clear();
        }

        /// <summary>Makes engine map <paramref name="n"/> (map id less 70) the current one.</summary>
        public void LoadMap(int n)
        {
            DwMapInfo info = Data != null ? Data.GetMap(n) : null;
            if (info == null) throw new ArgumentOutOfRangeException(nameof(n), "the script data has no map " + n + ".");
            mapNo = n;
            R[MapRegister] = (byte)n;
            R[MapResourceRegister] = (byte)info.Resource;
        }

        /// <summary>
        /// The live working copy of a block, made from the data on first use; null when there is
        /// no such block. Changes to it stay until Reset, Forget or LoadState.
        /// </summary>
        public byte[] Mem(int resource)
        {
            if (live.TryGetValue(resource, out byte[] mem)) return mem;
            byte[] source = BaseBlock(resource);
            if (source == null) return null;
            return live[resource] = (byte[])source.Clone();
        }

        /// <summary>Puts <paramref name="mem"/> in place of a block, for good: Reset brings it back rather than the data's own.</summary>
        public void ReplaceMem(int resource, byte[] mem)
        {
            installed[resource] = (byte[])mem.Clone();
            live[resource] = mem;
        }

        /// <summary>Drops every change to a block, so its next use starts from the data.</summary>
        public void Forget(int resource)
        {
            installed.Remove(resource);
            live.Remove(resource);
        }

        /// <summary>
        /// Where slot <paramref name="slot"/>'s code starts in the map block
        /// <paramref name="resource"/>: the little-endian 16-bit entry of the map's event table.
        /// -1 when no map lives in that block or the entry lies outside it.
        /// </summary>
        public int SlotOffset(int resource, int slot)
        {
            DwMapInfo info = MapIn(resource);
            byte[] mem = info != null ? Mem(resource) : null;
            int at = info != null ? info.EventTableOffset + 2 * slot : -1;
            if (mem == null || slot < 0 || at + 1 >= mem.Length) return -1;
            return mem[at] | mem[at + 1] << 8;
        }

        /// <summary>Flag <paramref name="index"/> of the bit array starting at register <paramref name="baseRegister"/>, numbered from each byte's top bit.</summary>
        public bool GetFlag(int index, int baseRegister)
        {
            return (R[baseRegister + (index >> 3)] & (0x80 >> (index & 7))) != 0;
        }

        public void SetFlag(int index, int baseRegister, bool value)
        {
            int at = baseRegister + (index >> 3), bit = 0x80 >> (index & 7);
            R[at] = (byte)(value ? R[at] | bit : R[at] & ~bit);
        }

        /// <summary>
        /// The event byte of the loaded map's cell under the party (column R[1], row R[0] counted
        /// from the bottom); -1 with no map loaded or the cell outside the block.
        /// </summary>
        public int CellEventAtParty()
        {
            DwMapInfo info = Data != null && mapNo >= 0 ? Data.GetMap(mapNo) : null;
            byte[] mem = info != null ? Mem(info.Resource) : null;
            if (mem == null || R[0] >= info.Height || R[1] >= info.Width) return -1;
            int at = info.GridOffset + ((info.Height - 1 - R[0]) * info.Width + R[1]) * 3 + 2;
            return at < mem.Length ? mem[at] : -1;
        }

        /// <summary>
        /// A snapshot of the whole machine: registers, party memory, the loaded map, accumulator
        /// and carry, and every block that differs from the data or was installed by ReplaceMem.
        /// </summary>
        public byte[] SaveState()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(StateFormat);
                writer.Write(R.Length);
                writer.Write(R);
                writer.Write(PartyMem.Length);
                writer.Write(PartyMem);
                writer.Write(mapNo);
                writer.Write(A);
                writer.Write(Carry);
                var changed = new List<int>();
                foreach (KeyValuePair<int, byte[]> pair in live)
                    if (installed.ContainsKey(pair.Key) || !Same(pair.Value, Data != null ? Data.Block(pair.Key) : null))
                        changed.Add(pair.Key);
                // Sorted, so the same machine always gives the same bytes.
                changed.Sort();
                writer.Write(changed.Count);
                foreach (int resource in changed)
                {
                    writer.Write(resource);
                    writer.Write(live[resource].Length);
                    writer.Write(live[resource]);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Puts the machine back as <see cref="SaveState"/> found it. R and PartyMem are copied
        /// into, not replaced; a block the state does not hold starts again from its base.
        /// </summary>
        public void LoadState(byte[] state)
        {
            using (var reader = new BinaryReader(new MemoryStream(state)))
            {
                if (reader.ReadInt32() != StateFormat) throw new InvalidDataException("not a saved script state.");
                byte[] registers = ReadSized(reader, R.Length, "registers");
                byte[] party = ReadSized(reader, PartyMem.Length, "party memory");
                int savedMap = reader.ReadInt32();
                int savedA = reader.ReadInt32();
                bool savedCarry = reader.ReadBoolean();
                int count = reader.ReadInt32();
                var blocks = new Dictionary<int, byte[]>();
                for (int i = 0; i < count; i++)
                {
                    int resource = reader.ReadInt32();
                    int length = reader.ReadInt32();
                    byte[] block = reader.ReadBytes(length);
                    if (block.Length != length) throw new InvalidDataException("the saved script state is cut short.");
                    blocks[resource] = block;
                }
                // Nothing changes until the whole state has been read, so a bad one leaves the
                // machine as it was.
                Array.Copy(registers, R, R.Length);
                Array.Copy(party, PartyMem, PartyMem.Length);
                mapNo = savedMap;
                A = savedA;
                Carry = savedCarry;
                live.Clear();
                foreach (KeyValuePair<int, byte[]> pair in blocks) live[pair.Key] = pair.Value;
            }
        }

        /// <summary>Running a slot's code needs the interpreter this program does not have.</summary>
        public void RunSlot(int slot)
        {
            throw new NotSupportedException("slot " + slot + " cannot run: " + NoInterpreter + ".");
        }

        /// <summary>Running the party's cell needs the interpreter this program does not have.</summary>
        public void StepOnCell()
        {
            throw new NotSupportedException("the cell's script cannot run: " + NoInterpreter + ".");
        }

        /// <summary>Running the map's action triggers needs the interpreter this program does not have.</summary>
        public void RunTriggers()
        {
            throw new NotSupportedException("the map's triggers cannot run: " + NoInterpreter + ".");
        }

        /// <summary>What a block starts from: the one ReplaceMem installed, else the data's own.</summary>
        private byte[] BaseBlock(int resource)
        {
            if (installed.TryGetValue(resource, out byte[] block)) return block;
            return Data != null ? Data.Block(resource) : null;
        }

        /// <summary>The header of the map whose block is <paramref name="resource"/>, or null.</summary>
        private DwMapInfo MapIn(int resource)
        {
            if (Data == null) return null;
            for (int n = 0; n < MapCount; n++)
            {
                DwMapInfo info = Data.GetMap(n);
                if (info != null && info.Resource == resource) return info;
            }
            return null;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            return b != null && a.AsSpan().SequenceEqual(b);
        }

        private static byte[] ReadSized(BinaryReader reader, int expected, string what)
        {
            int length = reader.ReadInt32();
            if (length != expected) throw new InvalidDataException("the saved " + what + " is " + length + " bytes, not " + expected + ".");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new InvalidDataException("the saved script state is cut short.");
            return bytes;
        }
    }
}
