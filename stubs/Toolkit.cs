// Stands in for CommunityToolkit.Maui (not served here): UseMauiCommunityToolkit, SpeechToText, ByteArrayToImageSourceConverter, ShowKeyboardAsync.
using System.Globalization;
using Caldarix.Stubs;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
	public static class AppBuilderExtensions
	{
		// The parts of the toolkit this app uses (speech, converter, keyboard) need no registration.
		public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
	}
}

namespace CommunityToolkit.Maui.Converters
{
	public class ByteArrayToImageSourceConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
			value is byte[] bytes ? ImageSource.FromStream(() => new MemoryStream(bytes)) : null;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}

namespace CommunityToolkit.Maui.Core.Platform
{
	public static class KeyboardExtensions
	{
		/// <summary>Focuses the input and shows the device's soft keyboard (StandInDevice.KeyboardShown).</summary>
		public static Task<bool> ShowKeyboardAsync(this ITextInput targetView, CancellationToken token = default)
		{
			token.ThrowIfCancellationRequested();
			StandInDevice.ShowKeyboard(targetView);
			return Task.FromResult(true);
		}
	}
}

namespace CommunityToolkit.Maui.Media
{
	public enum SpeechToTextState { Stopped, Listening }

	public class SpeechToTextRecognitionResultUpdatedEventArgs(string recognitionResult) : EventArgs
	{
		public string RecognitionResult { get; } = recognitionResult;
	}

	public class SpeechToTextRecognitionResultCompletedEventArgs(string recognitionResult) : EventArgs
	{
		public string RecognitionResult { get; } = recognitionResult;
	}

	public interface ISpeechToText
	{
		event EventHandler<SpeechToTextRecognitionResultUpdatedEventArgs> RecognitionResultUpdated;
		event EventHandler<SpeechToTextRecognitionResultCompletedEventArgs> RecognitionResultCompleted;
		SpeechToTextState CurrentState { get; }
		Task<bool> RequestPermissions(CancellationToken cancellationToken);
		Task StartListenAsync(CultureInfo culture, CancellationToken cancellationToken);
		Task StopListenAsync(CancellationToken cancellationToken);
	}

	public static class SpeechToText
	{
		static readonly Recognizer recognizer = new();
		public static ISpeechToText Default => recognizer;

		/// <summary>Device side: the microphone hears words. While listening they are recognised (on the UI loop); returns whether they were.</summary>
		public static bool Hear(string words) => UiLoop.Run(() => recognizer.Hear(words));

		sealed class Recognizer : ISpeechToText
		{
			readonly List<string> heard = [];
			public event EventHandler<SpeechToTextRecognitionResultUpdatedEventArgs> RecognitionResultUpdated;
			public event EventHandler<SpeechToTextRecognitionResultCompletedEventArgs> RecognitionResultCompleted;
			public SpeechToTextState CurrentState { get; private set; }

			// The microphone permission is asked for; the device's user grants it.
			public Task<bool> RequestPermissions(CancellationToken cancellationToken)
			{
				StandInDevice.Grant([Android.Manifest.Permission.RecordAudio]);
				return Task.FromResult(true);
			}

			/// <summary>
			/// The culture argument is ignored in this stub, and recognition yields whatever Hear
			/// is given. The toolkit's recognizer instead listens in that culture's language.
			/// </summary>
			public Task StartListenAsync(CultureInfo culture, CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested();
				heard.Clear();
				CurrentState = SpeechToTextState.Listening;
				return Task.CompletedTask;
			}

			// Stopping finishes the session with everything heard in it.
			public Task StopListenAsync(CancellationToken cancellationToken)
			{
				if (CurrentState == SpeechToTextState.Listening)
				{
					CurrentState = SpeechToTextState.Stopped;
					RecognitionResultCompleted?.Invoke(this, new(string.Join(" ", heard)));
				}
				return Task.CompletedTask;
			}

			internal bool Hear(string words)
			{
				if (CurrentState != SpeechToTextState.Listening || string.IsNullOrWhiteSpace(words)) return false;
				heard.Add(words.Trim());
				RecognitionResultUpdated?.Invoke(this, new(words.Trim()));
				return true;
			}
		}
	}
}
