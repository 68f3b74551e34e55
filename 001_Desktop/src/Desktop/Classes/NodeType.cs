/*
 * Lists four node kinds, numbered zero to three by declaration order.
 */
namespace Desktop.Classes
{
    public enum NodeType
    {
        Group,
        Sensor,
        CashRegister,
        LoyaltyButton
    }
}
