/*
 * Base for the sockets that serve DNS. Start opens a UDP listener on port 53 and a QRP listener on
 * port 40 for each unicast address of every interface not marked receive-only, then a TCP listener
 * on port 53 for IPv4 and one for IPv6. Accepted TCP connections enter TcpListeners; CheckTimeout
 * closes those past their idle deadline, and Stop closes both groups.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

abstract class Listener
{
    public Socket Socket;
    static List<Listener> Listeners = new List<Listener>();
    protected static readonly Set<TcpListener> TcpListeners = new Set<TcpListener>();
    public abstract void SendResponse(ExternalRequest E, Header H);


    public virtual void Close()
    {
        if (Socket != null)
            Socket.Close();
    }


    public static void Start()
    {
        // Set up UDP listeners on all interfaces

        NetworkInterface[] ni = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface n in ni)
        {
            bool RxOnly = false;
            // If the property cannot be read, the interface is treated as usable.
            try { RxOnly = n.IsReceiveOnly; }
            catch (Exception) { }

            if (!RxOnly)
            {
                IPInterfaceProperties ip = n.GetIPProperties();
                UnicastIPAddressInformationCollection up = ip.UnicastAddresses;

                foreach (UnicastIPAddressInformation ar in up)
                {
                    Listeners.Add(new UdpListener(53, ar.Address));

                    // Also a QRP Listener
                    Listeners.Add(new QrpListener(40, ar.Address));
                }
            }
        }

        for (int h = 0; h < 2; h++)
        {
            bool IPv6 = (h == 1);
            Listeners.Add(new TcpListener(53, IPv6));   // TCP (DNS)
        }
    }


    public static void CheckTimeout(long Now)
    {
        // The count check avoids taking the lock when no connections exist.
        if (TcpListeners.Count > 0)
            lock (TcpListeners) // Mutex for the lot
                foreach (TcpListener L in TcpListeners)
                    if (Now > L.TimeoutEnd)
                        L.Close();
    }


    public static void Stop()
    {
        foreach (Listener L in Listeners)
            L.Close();

        foreach (Listener L in TcpListeners)
            L.Close();
    }
}
