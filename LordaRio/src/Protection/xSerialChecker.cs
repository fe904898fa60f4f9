using System;
using System.Collections.Generic;

namespace LordaRio.Protection
{
	internal class xSerialChecker
	{
		public int GetSerialInfo(char[] sIn, int nProd, Int64 ftime, ref int LicenseType, ref int[] ProdIDArray, ref FullProductInfo _fpi, ref char[] _sBinary)
		{
			int error = 0;
			xNumber m_cNumber = new xNumber();
			FullProductInfo fpi = new FullProductInfo(1);
            fpi.nProductCount = 0;
            fpi.nGenID = -1;
            fpi.nExpirationTime = -1;
            fpi.nLicenseID = -1;
            fpi.nIsValidCheckSumm = 0;
			char[] sBinary = null;
			m_cNumber.ConvertTo(sIn, 62, 2, ref sBinary);

			m_cNumber.ParseString(sBinary, ref fpi);
			_fpi = fpi;
			_sBinary = sBinary;

			if (fpi.nGenID < 0 || fpi.nLicenseID < 0 || 
				fpi.nProductCount <= 0 || fpi.nIsValidCheckSumm <= 0)
			{
				return -1;
			}

			bool bFindCheck = false;
			bool bFindCheckDate = false;
			short sTemp = (short)nProd;
			for (int i2 = 0; i2 < fpi.nProductCount; i2++)
			{
				if (fpi.nProducts[i2] == sTemp)
				{
					bFindCheck = true;
                    
				}
			}

			DateTime cDate = new DateTime(2000, 1, 1, 0, 0, 1);
			TimeSpan cTime = new DateTime(ftime) - cDate;

			bool bInfin = false;
			if (fpi.nExpirationTime == -1)
			{
				fpi.nExpirationTime = m_cNumber.MAX_TIME;
			}

			if (fpi.nExpirationTime == m_cNumber.MAX_TIME)
			{
				bInfin = true;
			}

			int nExpTime = fpi.nExpirationTime;
			LicenseType = fpi.nLicenseID;

			int sTime = (int)cTime.TotalDays;
	
			if ( sTime < nExpTime || bInfin )
			{
				bFindCheckDate = true;
			}

			for (int i = 0; i < ProdIDArray.Length; i++)
			{
				ProdIDArray[i] = 0;
			}

			for (int nProdCnt = 0; nProdCnt < fpi.nProductCount; nProdCnt++)
			{
				int prodIndex = fpi.nProducts[nProdCnt];
				if (bInfin)
				{
					ProdIDArray[prodIndex] = 365;
				}
				else
				{
					ProdIDArray[prodIndex] = nExpTime - sTime;
				}
			}

			if (bFindCheck == false)
			{
				return 1;
			}

			if (bFindCheckDate == false)
			{
				return 2;
			}
			
			return error;
		}

        public List<int> GetKeyProducts(string key)
        {
            List<int> products = new List<int>();
            xNumber m_cNumber = new xNumber();
            FullProductInfo fpi = new FullProductInfo(1);
            fpi.nProductCount = 0;
            fpi.nGenID = -1;
            fpi.nExpirationTime = -1;
            fpi.nLicenseID = -1;
            fpi.nIsValidCheckSumm = 0;
            char[] toBin = key.ToCharArray();
            char[] sBinary = null;
            m_cNumber.ConvertTo(toBin, 62, 2, ref sBinary);

            m_cNumber.ParseString(sBinary, ref fpi);
            for (int i = 0; i < fpi.nProductCount; i++)
            {
                products.Add(fpi.nProducts[i]);
            }
            return products;
        }
    }
}
