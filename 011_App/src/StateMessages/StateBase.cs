namespace StateMessages
{
    /// <summary>
    /// A named state (MessageState); the name is optional.
    /// </summary>
    public class StateBase
    {
        public StateBase(string? name)
        {
            Name = name;
        }

        public string? Name { get; }
    }
}
