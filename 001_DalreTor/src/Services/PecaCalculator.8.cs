namespace DalreTor.Services
{
    public partial class PecaCalculator
    {
    }
}
