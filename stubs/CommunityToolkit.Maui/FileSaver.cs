// Stand-in for the CommunityToolkit.Maui file saver: there is no save dialog here, so the file is
// written under the folder that FILESAVER_DIR names (the current folder by default).
namespace CommunityToolkit.Maui.Storage
{
	public class FileSaver
	{
		public static FileSaver Default { get; } = new FileSaver();

		/// <summary>Writes the stream and gives the full path of the file.</summary>
		public async Task<string> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
		{
			string path = Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("FILESAVER_DIR") ?? ".", fileName));
			using (var file = File.Create(path))
				await stream.CopyToAsync(file, cancellationToken);
			return path;
		}
	}
}
