namespace bluefinControl
{
    /// <summary>
    /// A reply as Listen sorts it: nIndex is the pattern that matched, or -1 on a timeout.
    /// </summary>
    struct Response
    {
        public EResponses nType;
        public int nIndex;
        public byte[] arrResponse;
    }
}
