/*
 * Refreshes zones periodically by zone transfer. Each Axfr adds itself to a static list when
 * constructed, and Run, under the Cache.Workers lock, starts any idle one whose time has come. Go
 * is re-entered as the continuation of each step: first it issues an SOA query, then starts a
 * merge request for AXFR against the SOA's name server, and finally loads and saves the records if
 * the transfer finished. Finished clears both requests and schedules the next run.
 */
using System.Collections.Generic;

class Axfr : Task
{
    InternalFullRequest FR;
    MergeRequest MR;

    static List<Axfr> L = new List<Axfr>();

    bool Running;
    int NextRun;

    SOA S;

    public static void Run()
    {
        foreach (Axfr A in L)
            lock (Cache.Workers)
            {
                Cache.SetClock();

                if (!A.Running && Cache.Clock >= A.NextRun)
                {
                    A.Running = true;
                    A.Go(RC.Ok);
                }
            }
    }

    void Finished(bool Ok)
    {
        Running = false;
        FR = null;
        MR = null;

        // Example: REFRESH 3600 gives t = 3601, minus up to a fifth as random jitter; with no SOA
        // yet, 600 is used.
        int t = (S == null ? 600 : Ok ? S.REFRESH : S.RETRY) + 1;
        t -= Random.Number(t / 5);
        NextRun = Cache.Clock + t;
    }

    public override void Go(RC Status)
    {
        // Any failing step ends the cycle as a failure, so the retry interval applies.
        if (Status != RC.Ok)
        {
            Finished(false);
            return;
        }

        if (FR == null)
        {
            // Recheck SOA

            FLAGBITS F = new FLAGBITS();
            F.RD = true;    // Must be
            FR = new InternalFullRequest(QT.SOA, Name, F, this);
            FR.Go(RC.Ok);
        }

        else if (MR == null)
        {
            // Got SOA - check for better NS list

            S = (SOA)FR.GetAnswer();

            NameServer Ns = new NameServer(Name, S.D, 3600);
            MR = new MergeRequest(Ns, QT.AXFR, Name, this);
        }

        else
        {
            bool FoundNew = false;
            AxfrList Al = MR.AxfrResult;
            // An unfinished or missing transfer counts as failure and leaves the zone unchanged.
            if (Al != null && Al.Finished)
            {
                Loader.LoadZone(Name, Al.Records,
                    ZoneSource.AXFR);

                Loader.SaveToFile(Name, Al.Records);
                FoundNew = true;
            }

            Finished(FoundNew);
        }
    }

    public override bool OkToContinue() { return true; }
    public override bool Contains(QT T, Domain Question, DCAT Mask)
    {
        return false;
    }

    public Axfr(Domain Zone) : base(QT.AXFR, Zone)
    {
        // The first run is staggered by a small random delay.
        NextRun = Cache.Clock + Random.Number(10);
        L.Add(this);
    }
}
