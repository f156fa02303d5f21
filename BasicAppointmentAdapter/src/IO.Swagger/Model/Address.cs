namespace IO.Swagger.Model
{
    /// <summary>Named by a using alias only; no call reads or writes an address.</summary>
    public class Address
    {
    }
}
