namespace Entry.Workflows
{
    /// <summary>
    /// An entry stored in the workspace (workflow, group, measurement), known by name and unique id.
    /// </summary>
    public abstract class DataEntry
    {
        public abstract string Name { get; }

        public abstract string Uid { get; }

        public override string ToString() => Name;
    }
}
