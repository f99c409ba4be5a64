/*
 * Immutable System.ComponentModel.License carrying a key, a name and a quantity; disposing it
 * releases nothing.
 */
using System.ComponentModel;

internal class LicenseDescriptor(string key, int quantity, string name) : License
{
	public override string LicenseKey { get; } = key;
    public string LicenseName { get; } = name;
    public int Quantity { get; } = quantity;

    public override void Dispose()
	{
	}
}
