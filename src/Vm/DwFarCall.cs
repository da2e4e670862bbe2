namespace DragonWars.Vm
{
    /// <summary>
    /// A script's call into a library routine, as a host sees it: which routine, where it lives,
    /// and where the caller's inline parameters start in the caller's block.
    /// </summary>
    public class DwFarCall
    {
        internal DwFarCall(DwLib kind, int resource, int offset, int callerResource, int paramStart)
        {
            Kind = kind;
            Resource = resource;
            Offset = offset;
            CallerResource = callerResource;
            ParamStart = paramStart;
        }

        public DwLib Kind { get; }
        public int Resource { get; }
        public int Offset { get; }
        public int CallerResource { get; }
        public int ParamStart { get; }
    }
}
