namespace LordaRio.Protection
{
	internal enum ErrorCodes
	{
		ERR_OK					= 0,
		ERR_SOCKET				= 1,
		ERR_CONNECT				= 2,
		ERR_SEND				= 3,
		ERR_RECEIVE				= 4,
		ERR_REQUEST				= 5,
		ERR_BAD_RESPOND			= 6,
		ERR_RSA					= 7,
		ERR_BUFFER				= 8,
		ERR_INTER_SERVER		= 9,
		ERR_CANCEL_RECORD		= 10,
		ERR_LIMIT_RECORDS		= 11,
		ERR_HIDS_LIMIT          = 12,
		ERR_UNKNOWN_KEY         = 13,
		ERR_UNKNOWN_ERROR       = 14
	}
}
