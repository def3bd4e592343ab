namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Adds two probabilities kept as natural logs: log(exp(r1) + exp(r2)).
    /// </summary>
    public interface ILogAdd
    {
        double LogAdd(double r1, double r2);
    }
}
