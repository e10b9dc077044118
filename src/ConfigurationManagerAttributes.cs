/*
 * Holds the nullable ReadOnly flag that CreatureBaitConfig switches to lock its settings.
 */
namespace CreatureBait;

public sealed class ConfigurationManagerAttributes
{
    public bool? ReadOnly = false;
}
