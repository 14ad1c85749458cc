/*
 * Two small enums: real or simulated validation effects, and all or no areas.
 */
namespace TorleNo
{
	public enum ValidationEffectsOp 
	{
		Real,
		Simulated
	};

	public enum AreasToCheckEnvironmentVars
	{
		All,
		None
	}
}
