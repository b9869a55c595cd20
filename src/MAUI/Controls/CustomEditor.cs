namespace Caldarix.MAUI.Controls;

/// <summary>
/// The hidden editor that collects keystrokes; the Android key listener reports the keys the text
/// cannot carry through the On…Pressed methods.
/// </summary>
public class CustomEditor : Editor
{
	public event Action OnEnter;
	public event Action<char> NumPressed;
	public event Action OnBackspace;
	public event Action OnShiftLeft;
	public event Action OnShiftRight;

	public void OnEnterPressed() => OnEnter?.Invoke();
	public void OnBackspacePressed() => OnBackspace?.Invoke();
	public void OnShiftLeftPressed() => OnShiftLeft?.Invoke();
	public void OnShiftRightPressed() => OnShiftRight?.Invoke();

	public void OnFirstResponder() => Focus();
}
