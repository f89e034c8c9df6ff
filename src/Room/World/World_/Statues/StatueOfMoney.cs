/// <summary>
/// Concrete statue that uses the base Statue behaviour unchanged.
/// </summary>
public class StatueOfMoney : Statue
{
}
