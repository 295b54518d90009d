/*
 * Holds the reply to a pipe message: which of the three message types it answers (AUTH, PING or
 * LOGOUT) and one of four statuses. The status is SUCCESS when the constructor is given none.
 */
namespace GaltalixCommon.Models
{
    public enum PipeMessageResponseStatus
    {
        SUCCESS,
        FAILURE,
        ACCEPTED,
        EXIT
    }

    public class PipeMessageResponse
    {

        public PipeMessageType messageType { get; set; }
        public PipeMessageResponseStatus status { get; set; }

        public PipeMessageResponse(PipeMessageType messageType, PipeMessageResponseStatus status = PipeMessageResponseStatus.SUCCESS)
        {
            this.messageType = messageType;
            this.status = status;

        }
    }

    public enum PipeMessageType
    {
        AUTH,
        PING,
        LOGOUT
    }
}
