using Microsoft.ML.Data;

namespace Caldarix.Core.Editor.ML.Wrapper;

/// <summary>A row of data.csv: words a person says, and the MathKeyboardInput name they mean.</summary>
public class CommandInput
{
	[LoadColumn(0)] public string HumanCommand { get; set; }
	[LoadColumn(1)] public string MachineCommand { get; set; }
}

public class CommandPrediction
{
	[ColumnName("Score")] public float[] Score { get; set; }
}
