/*
 * Defines four message placement values, with None as the zero default.
 */
namespace CreatureBait
{
    public enum BaitMessageType
    {
        None,
        TopLeft,
        Center,
        InWorld
    }
}
