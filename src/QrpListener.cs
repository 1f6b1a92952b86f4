/*
 * Answers QRP requests, arriving directly or through a tunnel. The DNS response is sent whole for
 * a small single request and as numbered pages otherwise. Setup requests, and paged requests with
 * a wrong cookie, get a short setup reply carrying a client-specific token and a status. Every
 * buffer goes through EncryptAndSendResponse, which encrypts it when asked and then adds a tunnel
 * header when tunnelling.
 */
using System;
using System.Net;

// Listener for QRP requests, sent either directly or through a tunnel.
class QrpListener : UdpListener {
    bool Tunnel;
    /// <summary>
    /// Drawn once per process. Adding the request's Version gives the cookie that a paged request
    /// must echo.
    /// </summary>
    static ulong CookieBase = Random.Number64();
    protected override UdpHeader GetHeader() { return new QrpHeader(IPv6); }

    void SendSetupResponse(QrpHeader H) {
        var Tx = new DnsTx (19);
        Tx.Put16 ((int)QRM.Setup);
        Tx.PutBytes (H.ID);
        var Token = Hashing.GetServerToken (H.REP);
        Tx.PutBytes (Token);
        Tx.Put8 ((byte)H.Status);
        EncryptAndSendResponse (Tx.Buffer, H);
    }

    public override void SendResponse (ExternalRequest E, Header _H) {
        var H = (QrpHeader)_H;

        if (H.Opcode == QRM.Setup) {
            SendSetupResponse (H);
            return;
        }

        int TL = H.Encrypt ? 0 : 12;
        int hdr = (H.Opcode == QRM.Single) ? 2 + TL : 0;
        DnsTx Tx = new DnsTx (hdr + H.Count * H.PageSize);
        Tx.PutResponse (E);
        var Ba = Tx.Buffer;
        var size = Tx.Ix;

        // Example: PageNum 2, PageSize 1000, 600 bytes written and hdr 14 give 2000 + 600 - 14 =
        // 2586.
        int resp_len = H.PageNum * H.PageSize + size - hdr;

        // Small responses are sent immediately.
        if (H.Opcode == QRM.Single
        && resp_len <= H.PageSize + 20 - 2) {
            EncryptAndSendResponse (Tx.TrimBuffer(), H);
            return;
        }

        ulong Cookie = CookieBase + (ulong)H.Version;

        if (H.Opcode == QRM.Multi && Cookie != H.Cookie) {
            H.Status = QRS.Cookie;
            SendSetupResponse (H);
            return;
        }

        // Large responses are sent in pages, as requested.
        var Tx2 = new DnsTx (20 + TL + H.PageSize);
        int MaxPageNum = H.PageNum + H.Count;
        // maxpage is the ceiling of resp_len / PageSize. Example: 2500 bytes at 1000 per page give
        // 3, so a request for pages 0 to 4 is cut to pages 0, 1 and 2.
        int maxpage = 1 + (resp_len - 1) / H.PageSize;

        if (MaxPageNum > maxpage)
            MaxPageNum = maxpage;

        for (int ix = H.PageNum; ix < MaxPageNum; ix++) {
            int offset = hdr + (ix - H.PageNum) * H.PageSize;
            int len = size - offset;
            if (len > H.PageSize) len = H.PageSize;
            // Tx2 is reused for every page by resetting Ix, and the last page is shortened to the
            // bytes that remain.
            Tx2.Ix = 0;
            Tx2.Put16 ((int)QRM.Multi);
            if (!H.Encrypt)
                Tx2.PutBytes (H.ID);
            Tx2.PutSlice (Ba, offset, len);
            Tx2.Put32 (resp_len);
            Tx2.Put64 (Cookie);
            Tx2.Put8 ((byte)(MaxPageNum - H.PageNum));
            Tx2.Put24(ix);
            Tx2.Put16 (H.PageSize);
            EncryptAndSendResponse (Tx2.TrimBuffer(), H);
        }
    }

    void EncryptAndSendResponse (byte[] Response, QrpHeader H) {
        if (H.Encrypt)
            Response = Crypt.EncodeResponse (Response, H.Sa);

        if (Tunnel) {
            var Tx = new DnsTx (27 + Response.Length);
            Tx.PutTunnelHeader (true);
            Tx.PutBytes (Response);
            Response = Tx.Buffer;
        }
        H.SendBytes (Response);
    }

    public QrpListener (int Port, System.Net.IPAddress Address)
        : base (Port, Address) { }

    public QrpListener() { Tunnel = true; }
}

class QrptHeader : QrpHeader {
    static QrpListener TunnelListener = new QrpListener();
    public Header H;
    /// <summary>
    /// Replies go back through the header the tunnelled request arrived on.
    /// </summary>
    public override void SendBytes (byte[] Response) { H.SendBytes (Response); }

    public QrptHeader (Header _H)
        : base (false) { H = _H; Tunnel = true; L = TunnelListener; }
}
