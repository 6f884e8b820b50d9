/*
 * Fetches a URL through one shared HttpClient and writes the whole response body to fileName
 * inside path, creating the directory first if needed. Returns true only after the write; a
 * non-success status gives false, as does any exception after its message is printed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
namespace BelveRa
{
	public static class FileDownloader
	{
		static readonly HttpClient client = new HttpClient();
		public static async Task<bool> DownloadFileAsync(string url, string path, string fileName)
		{
			try
			{
				using HttpResponseMessage result = await client.GetAsync(url);
				if(result.IsSuccessStatusCode)
				{
					byte[]? data = await result.Content.ReadAsByteArrayAsync();
					if(data != null)
					{
						if(!Directory.Exists(path))
							Directory.CreateDirectory(path);
						// Path.Join keeps path even when fileName is rooted, unlike Path.Combine.
						string filePath = Path.Join(path, fileName);
						await File.WriteAllBytesAsync(filePath, data);
						return true;
					}
				}
				return false;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}
	}
}
