/// <summary>
/// Holds a response code, a query type and a domain name privately.
/// </summary>
sealed class TE {
	RC Rcode;
	QT T;
	Domain Name;
	}
