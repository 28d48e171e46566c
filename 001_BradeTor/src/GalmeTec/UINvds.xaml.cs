namespace GalmeTec
{
    /// <summary>
    /// Value types of NVDS entries.
    /// </summary>
    public enum TYPE
    {
        BD_ADDR = 0,
        STRING = 1,
        NUMBER = 2,
        ARRAY = 3, 
        BOOL = 4,
    }
}
