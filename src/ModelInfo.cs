namespace RoCaptain
{
    /// <summary>One model a user can pick: the id sent to the AI, and what the picker shows.</summary>
    class ModelInfo
    {
        public readonly string Id, Label, Detail;
        public ModelInfo(string id, string label, string detail) { Id = id; Label = label; Detail = detail; }
    }
}
