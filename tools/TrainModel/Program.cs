/*
 * Trains a text classifier that maps a typed phrase to a command name from the CSV and saves the
 * model. It then loads the saved model into a fresh context and checks two things: the score slots
 * follow the CSV's class order, and three sample phrases rank the expected class first. The exit
 * code is 0 only if both checks pass.
 */
using Microsoft.ML;
using Microsoft.ML.Data;

// Usage (from the repository root): dotnet run --project tools/TrainModel [data.csv] [model.zip]
var raw = Path.Combine("src", "MathEditor", "Resources", "Raw");
var dataPath = args.Length > 0 ? args[0] : Path.Combine(raw, "data.csv");
var modelPath = args.Length > 1 ? args[1] : Path.Combine(raw, "model.zip");

// Seed 1 makes repeated training runs reproducible.
var ml = new MLContext(seed: 1);
var data = ml.Data.LoadFromTextFile<CommandInput>(dataPath, hasHeader: true, separatorChar: ',');
// MapValueToKey numbers the classes in order of first appearance, the order the app reads from data.csv.
var pipeline = ml.Transforms.Conversion.MapValueToKey("Label", nameof(CommandInput.MachineCommand))
	.Append(ml.Transforms.Text.FeaturizeText("Features", nameof(CommandInput.HumanCommand)))
	.Append(ml.MulticlassClassification.Trainers.SdcaMaximumEntropy())
	.Append(ml.Transforms.Conversion.MapKeyToValue("PredictedLabel"));
ml.Model.Save(pipeline.Fit(data), data.Schema, modelPath);

// Check: load it as EditorView does and rank the classes as GetTop3Variants does.
var app = new MLContext();
// The same CSV is read again so that the class list here is the one the check at the end compares
// against.
var classes = app.Data.LoadFromTextFile<CommandInput>(dataPath, hasHeader: true, separatorChar: ',')
	.GetColumn<string>(nameof(CommandInput.MachineCommand)).Distinct().ToArray();
using var stream = File.OpenRead(modelPath);
var engine = app.Model.CreatePredictionEngine<CommandInput, CommandPrediction>(app.Model.Load(stream, out _), ignoreMissingColumns: true);
var slots = default(VBuffer<ReadOnlyMemory<char>>);
engine.OutputSchema["Score"].GetSlotNames(ref slots);
var ok = slots.DenseValues().Select(s => s.ToString()).SequenceEqual(classes);
Console.WriteLine($"{classes.Length} classes, score order {(ok ? "matches" : "DIFFERS from")} data.csv");
foreach (var (text, expected) in new[] { ("insert square root", "SquareRoot"), ("fraction", "Fraction"), ("power of", "Power") })
{
	var score = engine.Predict(new CommandInput { HumanCommand = text }).Score;
	// Each of the three highest scores is mapped back to its class by its index in the score
	// array.
	var top3 = score.OrderByDescending(s => s).Take(3).Select(s => classes[Array.IndexOf(score, s)]).ToArray();
	// The &= keeps one failed prediction from being overwritten by later ones.
	ok &= top3[0] == expected;
	Console.WriteLine($"{text} -> {string.Join(", ", top3)}");
}
Console.WriteLine(ok ? $"wrote {modelPath}" : "check FAILED");
return ok ? 0 : 1;

class CommandInput
{
	/// <summary>
	/// Column 0 holds the phrase and column 1 the class; the header row is skipped.
	/// </summary>
	[LoadColumn(0)] public string HumanCommand;
	[LoadColumn(1)] public string MachineCommand;
}

class CommandPrediction
{
	[ColumnName("Score")] public float[] Score;
}
