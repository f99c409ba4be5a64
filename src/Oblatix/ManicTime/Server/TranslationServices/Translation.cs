namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>
/// The texts of a mail in the reader's language.
/// </summary>
public class Translation
{
}
