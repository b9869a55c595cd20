/*
 * Settings holder that carries a single MathList for a file.
 */
using Caldarix.Core.Editor;

namespace Caldarix.Core.Serialization.DTOs;

public class CaldarixFileSettings
{
	public MathList MathList { get; set; }
}
