namespace ManifestNet.Components
{
	/// <summary>A meta-data element: its android:resource and android:value, either may be absent.</summary>
	public class MetaData
	{
		public string? Resource;
		public string? Value;

		public MetaData(string? resource, string? value)
		{
			Resource = resource;
			Value = value;
		}
	}
}
