using System;
using System.Data;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Reads pages of a database by their id.
	/// </summary>
	public interface IPageReader
	{
		Page GetPage(PAGE_ID pageId);
	}

	/// <summary>
	/// Reads records of a database by their id.
	/// </summary>
	public interface IRowReader
	{
		PageRow GetRow(RECORD_ID recordId);
	}

	/// <summary>
	/// The public surface shared by the readers of data files, backups and live databases.
	/// </summary>
	public interface IDatabaseReader
	{
		bool IsOpen { get; }
		string DatabaseName { get; }
		int ServerVersion { get; }
		DatabaseInfo GetDatabaseInfo();
		int FindObjectID(string objectName);
		DataTable ReadTable(string tableName);
		DataTable ReadTable(int objectId);
		DataTable ReadSchema(string tableName);
		DataTable ReadSchema(int objectId);
		object ReadBlob(BlobPointer blobPointer);
		Table GetInternalUserTable(int objectId);
		Table GetInternalSystemTable(int objectId);
		ITableDataReader OpenReader(string tableName);
		ITableDataReader OpenReader(int objectId);
	}

	/// <summary>
	/// A table presented as a data reader.
	/// </summary>
	public interface ITableDataReader : IDataReader
	{
		Table Table { get; }
		TableRow CurrentRow { get; }
	}

	/// <summary>
	/// Receives progress, questions and warnings of a long operation.
	/// </summary>
	public interface ICallbackHandler
	{
		void InitSteps(string[] stepNames);
		void StartStep(int stepIndex, string stepName);
		void ProgressStep(int percent);
		void FinishStep();
		bool QueryContinue(string type, bool repeat, string message);
		bool QueryPassword(object target, out string password);
		bool QueryData();
		bool IsCanceled { get; }
		void ShowWarning(string message);
	}

	/// <summary>
	/// Receives the progress of one step.
	/// </summary>
	public interface IProgressHandler
	{
		bool CallbackProcedure(object sender, int loadStep);
	}

	/// <summary>
	/// An object that reports to a callback handler.
	/// </summary>
	public interface ICallbackSupport
	{
		ICallbackHandler Callback { get; set; }
	}

	/// <summary>
	/// A stream read from a file.
	/// </summary>
	public interface IFileStream
	{
		string FileName { get; }
	}

	/// <summary>
	/// A stream whose blocks are spread over several media.
	/// </summary>
	public interface IRaidStream
	{
		int BlockSize { get; }
		int MediaCount { get; }
		int ActiveMedia { get; }
		int RecordsetID { get; }
		void Open();
		void Write(int activeMedia, Stream stream, long offset, long count);
	}
}
