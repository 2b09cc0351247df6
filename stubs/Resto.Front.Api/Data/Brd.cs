// Stand-in for the host program's SDK: clients, reserves and delivery data, written from the plug-in's calls.
namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public enum ReserveStatus { Started }

    /// <summary>The reserve (banquet) an order belongs to.</summary>
    public interface IReserve
    {
        ReserveStatus Status { get; }
    }

    public interface IDeliveryCancelCause
    {
        string Name { get; }
    }
}
