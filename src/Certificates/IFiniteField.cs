namespace Certificates
{
    /// <summary>
    /// The field a curve is defined over; PrimeField is the one kind the curves here use.
    /// </summary>
    internal interface IFiniteField
    {
    }
}
