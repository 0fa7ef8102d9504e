namespace CyriBex.Content
{
    // The namespace of shared content; nothing in it is used yet.
    internal static class ContentInfo
    {
    }
}
