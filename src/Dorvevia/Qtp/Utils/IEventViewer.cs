/*
 * Callback contract receiving each raised event's name, sender and argument.
 */
using System.Windows.Forms;

namespace Dorvevia.Qtp.Utils
{
	public interface IEventViewer
	{
		void OnEvent(string name , object Sender , object arg);
	}
}
