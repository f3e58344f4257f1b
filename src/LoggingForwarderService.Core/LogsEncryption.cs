namespace Evvovik.LoggingForwarderService
{
using Newtonsoft.Json;
using Evvovik.IO;
using Evvovik.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Thinktecture;
using Thinktecture.IO;

public class LogsEncryption : ILogsEncryption
{
	private const string _LOGS_FILE_NAME = "logs.json";

	private readonly IFileSystem _fileSystem;

	private readonly IJsonUtility _jsonUtility;

	private readonly IZipUtility _zipUtility;

	private readonly IDateTimeProvider _dateTimeProvider;

	private readonly IAesFactory _aesFactory;

	private readonly string _packageDir;

	/// <param name="fileSystem">A FileSystem implementation that handles all bytes operations /> <see cref="IFileSystem" />.</param>
	/// <param name="jsonUtility">A converter used to serialize and deserialize json /> <see cref="IJsonUtility" />.</param>
	/// <param name="zipUtility">A simple ZIP utility usefull for compressing a directory to a ZIP file and for extracting ZIP file content to a directory</param>
	/// <param name="dateTimeProvider">A provider used to get the time of the machine / <see cref="IDateTimeProvider"/></param>
	/// <param name="aesFactory">AES factory used for creation of Rijndael providers.</param>
	/// <param name="config">Configuration class of this LogsEncryption</param>
	public LogsEncryption(IFileSystem fileSystem, IJsonUtility jsonUtility, IZipUtility zipUtility, IDateTimeProvider dateTimeProvider, IAesFactory aesFactory, ITempDataDirectory config)
	{
		if (fileSystem == null)
		{
			throw new ArgumentNullException(nameof(fileSystem));
		}
		if (jsonUtility == null)
		{
			throw new ArgumentNullException(nameof(jsonUtility));
		}
		if (zipUtility == null)
		{
			throw new ArgumentNullException(nameof(zipUtility));
		}
		if (dateTimeProvider == null)
		{
			throw new ArgumentNullException(nameof(dateTimeProvider));
		}
		if (aesFactory == null)
		{
			throw new ArgumentNullException(nameof(aesFactory));
		}
		if (config == null)
		{
			throw new ArgumentNullException(nameof(config));
		}
		_fileSystem = fileSystem;
		_jsonUtility = jsonUtility;
		_zipUtility = zipUtility;
		_dateTimeProvider = dateTimeProvider;
		_aesFactory = aesFactory;
		_packageDir = Path.Combine(config.DirPath, "LogsEncryption_packages");
		if (!_fileSystem.DirectoryExists(_packageDir))
		{
			_fileSystem.CreateDirectory(_packageDir);
		}
	}

	/// <summary>
	/// Delete the folder _packageDir to remove eventualy old logs unzipped in previous runs of the application
	/// </summary>
	public void OnAppStart()
	{
		if (_fileSystem.DirectoryExists(_packageDir))
		{
			_fileSystem.DeleteDirectory(_packageDir);
		}
	}

	/// <summary>
	/// Encrypt a package of zipped log entries using Aes algorythm and the RSA algorythm with the provided Public key of the server.
	/// </summary>
	public IEncryptedLogPackage CreatePackage(RSA publicKey, string apiKey, List<ILogEntry> logs)
	{
		if (publicKey == null)
		{
			throw new ArgumentNullException(nameof(publicKey));
		}
		if (string.IsNullOrWhiteSpace(apiKey))
		{
			throw new ArgumentException("Api key cannot be null or empty.", nameof(apiKey));
		}
		if (logs == null)
		{
			throw new ArgumentNullException(nameof(logs));
		}
		using (Aes aes = _aesFactory.Create())
		{
			return new EncryptedLogPackage
			{
				ClientId = apiKey,
				EncryptionKey = publicKey.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1),
				EncryptionIV = publicKey.Encrypt(aes.IV, RSAEncryptionPadding.Pkcs1),
				Logs = CompressAndEncryptLogs(aes, logs)
			};
		}
	}

	/// <summary>
	/// Decompresses and decrypts the packaged test logs. Decryption key and IV are contained within the package.
	/// </summary>
	public LogsCollection DeserializeLogs(RSA privateKey, byte[] encryptionKey, byte[] encryptionIV, IPayload logs)
	{
		byte[] key = privateKey.Decrypt(encryptionKey, RSAEncryptionPadding.Pkcs1);
		byte[] iv = privateKey.Decrypt(encryptionIV, RSAEncryptionPadding.Pkcs1);
		using (Aes aes = _aesFactory.Create())
		{
			using (Stream stream = logs.GetContent())
			{
				using (CryptoStream cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read))
				{
					string dirName = _dateTimeProvider.GetLocalTime().ToString("yyyyMMdd_hhmmss") + "_" + Guid.NewGuid().ToString("N");
					string relativeDirectoryPath = Path.Combine(_packageDir, dirName);
					_fileSystem.CreateDirectory(relativeDirectoryPath);
					_zipUtility.ExtractToDirectory(cryptoStream, relativeDirectoryPath);
					JsonSerializerSettings settings = new JsonSerializerSettings
					{
						Converters = 
						{
							new PayloadConverter(_fileSystem, _dateTimeProvider, relativeDirectoryPath, 1024)
						}
					};
					string path = Path.Combine(relativeDirectoryPath, _LOGS_FILE_NAME);
					using (IStream logsStream = _fileSystem.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						List<ILogEntry> entries = _jsonUtility.Deserialize<List<LogEntry>>(logsStream, settings).Cast<ILogEntry>().ToList();
						_fileSystem.DeleteFile(path);
						return new LogsCollection(entries, _fileSystem, relativeDirectoryPath);
					}
				}
			}
		}
	}

	/// <summary>
	/// Create a package based on list of test logs. Compress the logs and encrypt this archive.
	/// </summary>
	/// <param name="aes">Encryption provider.</param>
	/// <param name="logs">list of logs wich will be packaged.</param>
	private IPayload CompressAndEncryptLogs(Aes aes, List<ILogEntry> logs)
	{
		if (aes == null)
		{
			throw new ArgumentNullException(nameof(aes));
		}
		if (logs == null)
		{
			throw new ArgumentNullException(nameof(logs));
		}
		string packageName = _dateTimeProvider.GetLocalTime().ToString("yyyyMMdd_hhmmss") + "_" + Guid.NewGuid().ToString("N");
		string dirPath = Path.Combine(_packageDir, packageName);
		string zipFilePath = Path.Combine(_packageDir, $"{packageName}.zip");
		string filePath = Path.Combine(_packageDir, $"{packageName}.bin");
		_fileSystem.CreateDirectory(dirPath);
		ConvertToJson(dirPath, logs);
		_zipUtility.CreateFromDirectory(dirPath, zipFilePath, CompressionLevel.Optimal, includeBaseDirectory: false);
		FileSystemPayload result;
		using (IStream inputStream = _fileSystem.Open(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			long fileLen = EncryptFile(filePath, inputStream, aes);
			result = new FileSystemPayload(_fileSystem, "application/octet-stream", filePath, fileLen);
		}
		_fileSystem.DeleteDirectory(dirPath);
		_fileSystem.DeleteFile(zipFilePath);
		return result;
	}

	private void ConvertToJson(string folderPath, List<ILogEntry> logs)
	{
		if (folderPath == null)
		{
			throw new ArgumentNullException(nameof(folderPath));
		}
		if (logs == null)
		{
			throw new ArgumentNullException(nameof(logs));
		}
		string path = Path.Combine(folderPath, _LOGS_FILE_NAME);
		using (IStream stream = _fileSystem.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		{
			JsonSerializerSettings settings = new JsonSerializerSettings
			{
				Formatting = Formatting.None,
				Converters = 
				{
					new PayloadConverter(_fileSystem, _dateTimeProvider, folderPath, 1024)
				}
			};
			_jsonUtility.Serialize(stream, logs, settings, keepStreamOpen: false);
		}
	}

	/// <summary>
	/// Symmetricaly encrypt the contents of inputStream into filePath file with Aes.
	/// Stream object is passed as a parameter to ensure the right operation of the disposable object |> The IStream interface inherits from System.IDisposable.
	/// </summary>
	private long EncryptFile(string filePath, IStream inputStream, Aes aes)
	{
		if (filePath == null)
		{
			throw new ArgumentNullException(nameof(filePath));
		}
		if (inputStream == null)
		{
			throw new ArgumentNullException(nameof(inputStream));
		}
		if (aes == null)
		{
			throw new ArgumentNullException(nameof(aes));
		}
		using (IStream stream = _fileSystem.Open(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
		{
			using (CryptoStream cryptoStream = new CryptoStream(stream.ToImplementation(), aes.CreateEncryptor(), CryptoStreamMode.Write))
			{
				inputStream.CopyTo(cryptoStream);
				cryptoStream.FlushFinalBlock();
				stream.Flush();
				return stream.Length;
			}
		}
	}
}
}
