/*
 * Gives each named setup step a fixed token cap and returns null for any other step name.
 */
namespace ZaldaRen.DocumentEngine;

internal static class SetupStepBudgets
{
	internal static int? MaxTokens(SetupStepRequest step)
	{
		return step.Step switch
		{
			"design" => 700, 
			"challenge" => 80, 
			"shortlist" => 240, 
			"label-pick" => 240, 
			_ => null, 
		};
	}
}
