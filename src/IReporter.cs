/*
 * Declares a contract for assembling a bug report, with an unattended flag, text fields, files and
 * screenshots added one at a time, and Report returning a string.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BugReporter
{
	/// <summary>
	/// The fixed Guid gives this interface a stable COM identity.
	/// </summary>
	[Guid("D2EEECED-1312-4b9e-B6A0-D4B90DBF0BBB")]
	public interface IReporter : IRegistrationServices
	{
		void		Init(bool unattended);
		string	Report();
		void		AddTitle(string title);
		void		AddError(string error);
		void		AddVersion(string version);
		void		AddMachine(string machine);
		void		AddMessage(string message);
		void		AddCallstack(string callstack);
		void		AddFile(string file);
		void		AddScreenShot(string file);
	}
}
