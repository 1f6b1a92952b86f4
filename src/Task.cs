/// <summary>
/// Base for asynchronous jobs identified by a query type and name. Go is the continuation called
/// with the status of the previous step.
/// </summary>
abstract class Task
{
    public readonly QT T;
    public Domain Name;

    public DCAT Mask;

    public Task(QT _T, Domain _Name)
    {
        T = _T;
        Name = _Name;
    }

    public abstract void Go(RC Status);
    public abstract bool OkToContinue();
    public abstract bool Contains(QT T, Domain Question, DCAT Mask);
}
