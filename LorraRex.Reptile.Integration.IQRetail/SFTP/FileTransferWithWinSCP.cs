/*
 * Declares a transfer class whose constructor and SyncDown method have empty bodies.
 */
namespace LorraRex.Reptile.Integration.IQRetail.SFTP
{
	class FileTransferWithWinSCP
	{
		public FileTransferWithWinSCP()
		{
		}

		public void SyncDown()
		{
		}
   	}
}
