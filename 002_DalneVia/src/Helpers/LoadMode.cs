namespace DalneVia.Helpers
{
    /// <summary>
    /// How much of each content filter LoadFilters reads: the header only, the header with the
    /// lists on-the-fly matching needs (extensions, parse results), or everything.
    /// </summary>
    public enum ContentFilterLoadMode
    {
        Full,
        OnlyHeader,
        WithOnFly
    }

    /// <summary>
    /// How much of each rule LoadRules reads: the header only, or with triggers and decrypt
    /// processes.
    /// </summary>
    public enum RuleLoadMode
    {
        Full,
        OnlyHeader
    }
}
