/*
 * Which samples to check: all, only valid, only invalid, or none.
 */
namespace TorleNo
{
	public enum SamplesToCheckEnvironmentVars
	{
		All,
		OnlyValid,
		OnlyInvalid,
		None
	}
}
