/*
 * Kinds of component a Component records; UNKNOWN is 0, the default value.
 */
namespace ManifestNet.Components
{
	public enum ComponentType
	{
		UNKNOWN,
		APPLICATION,
		ACTIVITY,
		RECEIVER,
		SERVICE,
		PROVIDER,
		ACTIVITY_ALIAS
	}
}
