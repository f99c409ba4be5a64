namespace Oblatix.ManicTime.Server.Mailing;

public record Attachment(string Name, string ContentType, byte[] Content);

public interface IMailTemplateViewModel
{
    string TemplateName { get; }

    IReadOnlyList<Attachment> Attachments { get; }
}

public record MailReportPeriod(DateOnly From, DateOnly To);

public static class MailAttachmentHelper
{
    private const string ResourcePrefix = "Server.Mailing.TemplateImages.";

    /// <summary>
    /// The inline images of the mail templates, shipped as resources in Mailing/TemplateImages.
    /// </summary>
    public static IEnumerable<Attachment> GetTemplateImages()
    {
        var assembly = typeof(MailAttachmentHelper).Assembly;
        // Sorted by name, so the attachments always come in the same order.
        foreach (string resourceName in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix)).Order())
        {
            // Lazy: each resource is read only when the caller enumerates it.
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var content = new MemoryStream();
            stream.CopyTo(content);
            // The prefix is cut off, so "Server.Mailing.TemplateImages.logo.png" becomes
            // "logo.png". Every resource is labelled as PNG.
            yield return new Attachment(resourceName[ResourcePrefix.Length..], "image/png", content.ToArray());
        }
    }
}
