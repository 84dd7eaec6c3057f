namespace Jallavia.Breeze.Api.RealTime.Worker;

public partial class AverageWork : IWork
{
}
