// Stands in for Mono.Android's Java bridge types: Java.Lang.Object, Java.IO.File, Android.Runtime.JniHandleOwnership.
namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Java.Lang
{
	public class Object
	{
		public Object() { }
		protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
	}
}

namespace Java.IO
{
	/// <summary>A path on the device (the device data folder holds its storage).</summary>
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; AbsolutePath = System.IO.Path.GetFullPath(path); }
		public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child)) { }
		public string Path { get; }
		public string AbsolutePath { get; }
		public override string ToString() => Path;
	}
}
