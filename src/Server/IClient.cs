/*
 * Declares notices for participants disconnecting, reconnecting, logging in or out, and for text
 * messages; implementers decide what each does.
 */
namespace RalleLor.CRIMS.Server
{
    public interface IClient
    {
        void ParticipantDisconnection(string name);
        void ParticipantReconnection(string name);
        /// <summary>
        /// Login is the only call here that passes a whole Client object; the other participant
        /// calls pass just a name.
        /// </summary>
        void ParticipantLogin(Client client);
        void ParticipantLogout(string name);
        void UnicastTextMessage(string sender, string message, int notifyType);
    }
}
