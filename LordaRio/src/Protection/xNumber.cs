using System;
namespace LordaRio.Protection
{
	internal class xNumber
	{
		public int MAX_TIME = 16383;
		private char[] m_sChars;

        private const int OrProductCount = 16;
        private const int OrmProductCount = 29;
        private const int MlcProductCount = 3;
        private const int MlsProductCount = 6;
        private const int MhsProductCount = 6;
        private const int DbrProductCount = 12;
        private const int WkrProductCount = 3;

		private enum PRODUCTS 
		{
            xr = 0,
            wr = 1,
            ppr = 2,
            ar = 3,
            er = 4,
            msr = 5,
            olr = 6,
            oer = 7,
            zr = 8,
            mr = 9,
            esr = 10,
            dbf = 11,
            wkx = 12,
            pbr = 13,
            wkw = 14,
            sbr = 15,
            pxr = 16,
            wkd = 17,
            ibr = 18,
            ora = 19,
            myr = 20,
            reg = 21,
            bkr = 22,
            pir = 23,
            psr = 24,
            onr = 25,
            fmr = 26,
            lnr = 27,              
            prr = 28,
            prs = 29,
            adr = 30,
            btr = 31,
            wpr = 32,
            pdf = 33,
            oow = 34,
            mhd = 35,
            mhi = 36,
            mhf = 37,
            mhc = 38,
            ooc = 39,
            mhr = 40,
            pgr = 41,
            uol = 42,
            fru = 43,
            esv = 44,
            spr = 45,
            spd = 46,
            esd = 47,
            sar = 48,
            phr = 49,
			mhv = 50,
			qbr = 51,
			msv = 52,

			dbr = 101,
			mhs = 103,
			mlc = 104,
			mls = 105,
			or = 110,
			orm = 111,
			wkr = 112
		};

		private int[] OrComponents = new int[OrProductCount] 
		{
            (int)PRODUCTS.fru,
            (int)PRODUCTS.mhf,
            (int)PRODUCTS.oer,
            (int)PRODUCTS.onr,
            (int)PRODUCTS.ooc,
            (int)PRODUCTS.oow,
            (int)PRODUCTS.pir,
            (int)PRODUCTS.ppr,
            (int)PRODUCTS.uol,
            (int)PRODUCTS.wkd,
            (int)PRODUCTS.wkw,
            (int)PRODUCTS.wkx,
            (int)PRODUCTS.wpr,
            (int)PRODUCTS.wr,
            (int)PRODUCTS.xr,
            (int)PRODUCTS.zr
		};

		private int[] OrmComponents = new int[OrmProductCount] 
		{
            (int)PRODUCTS.fru,
            (int)PRODUCTS.mhf,
            (int)PRODUCTS.oer,
            (int)PRODUCTS.onr,
            (int)PRODUCTS.ooc,
            (int)PRODUCTS.oow,
            (int)PRODUCTS.pir,
            (int)PRODUCTS.ppr,
            (int)PRODUCTS.uol,
            (int)PRODUCTS.wkd,
            (int)PRODUCTS.wkw,
            (int)PRODUCTS.wkx,
            (int)PRODUCTS.wpr,
            (int)PRODUCTS.wr,
            (int)PRODUCTS.xr,
            (int)PRODUCTS.zr,
            (int)PRODUCTS.ar,
            (int)PRODUCTS.bkr,
            (int)PRODUCTS.olr,
            (int)PRODUCTS.prr,
            (int)PRODUCTS.mr,
            (int)PRODUCTS.qbr,
            (int)PRODUCTS.pbr,
            (int)PRODUCTS.pdf,
            (int)PRODUCTS.psr,
            (int)PRODUCTS.mhd,
            (int)PRODUCTS.mhc,
            (int)PRODUCTS.mhi,
            (int)PRODUCTS.mhr
		};
		
		private int[] MlcComponents = new int[MlcProductCount] 
		{
            (int)PRODUCTS.olr,
            (int)PRODUCTS.oer,
            (int)PRODUCTS.uol
		};
		
		private int[] MlsComponents = new int[MlsProductCount] 
		{
            (int)PRODUCTS.olr,
            (int)PRODUCTS.oer,
            (int)PRODUCTS.uol,
            (int)PRODUCTS.esr,
            (int)PRODUCTS.esd,
            (int)PRODUCTS.er
		};
		
		private int[] MhsComponents = new int[MhsProductCount] 
		{
            (int)PRODUCTS.mhc,
            (int)PRODUCTS.mhd,
            (int)PRODUCTS.mhf,
            (int)PRODUCTS.mhi,
			(int)PRODUCTS.mhr,
			(int)PRODUCTS.mhv
		};

		private int[] DbrComponents = new int[DbrProductCount] 
		{
            (int)PRODUCTS.ar,
            (int)PRODUCTS.msr,
            (int)PRODUCTS.wkd,
            (int)PRODUCTS.dbf,
            (int)PRODUCTS.fmr,
            (int)PRODUCTS.ibr,
            (int)PRODUCTS.myr,
            (int)PRODUCTS.ora,
            (int)PRODUCTS.pxr,
            (int)PRODUCTS.pgr,
            (int)PRODUCTS.sbr,
			(int)PRODUCTS.sar
		};
		
		private int[] WkrComponents = new int[WkrProductCount] 
		{
            (int)PRODUCTS.wkd,
            (int)PRODUCTS.wkw,
            (int)PRODUCTS.wkx
		};
        int PACKET_HEADER_LEN = 5;
        int PACKET_TYPE_0_LEN = 16;
        int PACKET_TYPE_2_LEN = 8;
        int PACKET_TYPE_1_LEN = 14;
        int PACKET_TYPE_3_LEN = 16;
        int PACKET_TYPE_4_LEN = 64;
        int PACKET_TYPE_5_LEN = 4;
        int PACKET_TYPE_6_LEN = 32;

        public xNumber()
        {
            m_sChars = new char[85];
            string s = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!\"#$%&'()*+,-./{|}~? ";
            m_sChars = s.ToCharArray();
        }

		public string CharToString(char[] cch)
		{
			
			int cnt = cch.Length;
			string s = "";
			for (int i = 0; i < cnt; i++)
			{
				if (cch[i] == 0)
				{
					break;
				}
				s = s + cch[i];
			}
			return s;
		}

		public int GetCharLen(char[] cch)
		{
			return CharToString(cch).Length;
		}

		private char[] CopyFrom(char[] cch)
		{
			return CharToString(cch).ToCharArray();
		}

		private char[] Mid(char[] sIn, int nStart, int nFinish)
		{
			char[] cch = new char[nFinish + 1];

			int nFinishPos = nStart + nFinish;
			if (nFinishPos > GetCharLen(sIn))
			{
				return null;
			}
			int nAllPos = 0;
			for (int i = nStart; i < nFinishPos; i++)
			{
				cch[nAllPos] = sIn[i];
				nAllPos++;
			}
			return cch;
		}

		private int strcspn(char[] sChars, char xChar)
		{
			int nValue = -1;
			int i = 0;
			foreach (char xPos in sChars)
			{
				if (xPos == xChar)
				{
					return i;
                }
				i++;
			}
			return nValue;
		}

		private int FromChar(char xChar)
		{
			char[] sChars = new char[2];
			sChars[0] = xChar;
			int nValue = strcspn(this.m_sChars, xChar);
			if (nValue != -1)
			{
				return nValue;
			}
			return -1;
		}

		private char FromInt(int nValue)
		{
			char xChar = '\0';
			if (nValue < this.GetCharLen(this.m_sChars))
			{
				if (nValue != -1)
				{
					xChar = this.m_sChars[nValue];
				}
			}
			else
			{
				throw new System.InvalidOperationException();
			}
			return xChar;
		}

		private char[] MakeReverse(char[] sIn)
		{
			char[] sTemp = new char[GetCharLen(sIn) + 1];
			sIn.CopyTo(sTemp, 0);
			int nLength = GetCharLen(sIn);
			for (int i = 0; i < nLength; i++)
			{
				sIn[i] = sTemp[nLength - i - 1];
			}
			return sIn;
		}


		public int ConvertTo(char[] sInValue, int nOldBase, int nNewBase, ref char[] sOut)
		{
			return ConvertTo(sInValue, nOldBase, nNewBase, ref sOut, 0);
		}

		public int ConvertTo(char[] sInValue, int nOldBase, int nNewBase, ref char[] sOut, int nBaseCheck)
		{
            char[] sIn = new char[GetCharLen(sInValue) + 1];
            sInValue.CopyTo(sIn, 0);
            int nError = 0;
            int[] pMass = new int[GetCharLen(sIn) + 1];
            char[] cTemp = MakeReverse(sIn);
            int n = 0;

            for (int i = 0; i < GetCharLen(cTemp); i++)
            {
                int a = FromChar(cTemp[i]);
                if ((a != -1) && (a < nOldBase))
                {
                    n++;
                    pMass[n] = a;
                }
            }
            pMass[0] = n;

            int olds = 0;
            char[] sGost = new char[1];

            int[] pMass2 = new int[2];
            pMass2[0] = 1; pMass2[1] = nNewBase;

            char chCh = '.';

            int cnt = 0;
            while (Compare(pMass, pMass2) != -1)
            {
                olds = Divide(pMass, nNewBase, nOldBase);
                chCh = FromInt(olds);
                sGost[cnt] = chCh;
                cnt++;
                char[] temp = new char[GetCharLen(sGost)];
                sGost.CopyTo(temp, 0);
                sGost = new char[cnt + 1];
                temp.CopyTo(sGost, 0);
            }
            olds = Divide(pMass, nNewBase, nOldBase);
            chCh = FromInt(olds);
            sGost[cnt] = chCh;
            cnt++;
            char[] oldsChar = new char[sGost.Length];
            sGost.CopyTo(oldsChar, 0);
            sGost = new char[cnt + 1];
            oldsChar.CopyTo(sGost, 0);
            sGost[cnt] = '\0';
            sOut = MakeReverse(sGost);
            return nError;
        }

        int Divide(int[] pMass, int divider, int nOldBase)
        {
            int len = pMass[0];
            int base1 = nOldBase;
            int carry = 0;
            for (int i = len; i >= 1; i--)
            {
                carry = carry * base1 + pMass[i];
                pMass[i] = carry / divider;
                carry %= divider;
            }
            while (pMass[0] > 1 && pMass[pMass[0]] == 0)
            {
                pMass[0]--;
            }
            return carry;
        }

        int Compare(int[] pMass, int[] pMass2)
        {
            if (pMass[0] < pMass2[0])
            {
                return -1;
            }

            if (pMass[0] > pMass2[0])
            {
                return 1;
            }

            for (int i = pMass[0]; i >= 1; i--)
            {
                if (pMass[i] < pMass2[i])
                {
                    return -1;
                }
                if (pMass[i] > pMass2[i])
                {
                    return 1;
                }
            }
            return 0;
        }

        private UInt16 GetCrc16(char[] pcBlock, UInt16 len)
        {
            UInt16 crc = 0xFFFF;
            Int32 i;
            int nCn = 0;
            while (len-- > 0)
            {
                byte index = (byte)pcBlock[nCn];
                ++nCn;
                crc ^= (UInt16)(index * 256);
                for (i = 0; i < 8; ++i)
                {
                    if (((int)crc & 0x8000) != 0)
                    {
                        crc = (UInt16)(crc << 1);
                        crc ^= 0x1021;
                    }
                    else
                    {
                        crc = (UInt16)(crc << 1);
                    }
                }
            }
            return crc;
        }

        public int ParseString(char[] sValue, ref FullProductInfo fpi)
        {
            int nError = 0;

            char[] buf = new char[GetCharLen(sValue) + 1];
            buf = CopyFrom(sValue);
            int nCount = 1;

            int nType = 0;
            while (nCount != -1 && nType != -1)
            {
                nType = GetHeaderType(nCount, buf);
                if (nType != -1)
                {
                    nCount = GetHeaderData(nType, buf, nCount, ref fpi);
                }
            }
           
            return nError;
        }

        private int GetHeaderType(int nPos, char[] sBinary)
        {
            int nType = 0;
            char[] cType = Mid(sBinary, nPos, PACKET_HEADER_LEN);//start with 1
            
            if (cType == null)
            {
                return -1;
            }
            char[]  cTypeInt = null;
            ConvertTo(cType, 2, 10, ref cTypeInt);
            nType = Int32.Parse(CharToString(cTypeInt));
            if (GetCharLen(cType) <= 0)
            {
                nType = -1;
            }
            return nType;
        }

        private int GetHeaderData(int nHeaderType, char[] sBinary,
            int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            if (nHeaderType == 0)
            {
                nReturn = ProcessType0(sBinary, nPos, ref fpi);
            }
            else
            {
                if (nHeaderType == 1)
                {
                    nReturn = ProcessType1(sBinary, nPos, ref fpi);
                }
                else
                {
                    if (nHeaderType == 2)
                    {
                        nReturn = ProcessType2(sBinary, nPos, ref fpi);
                    }
                    else
                    {
                        if (nHeaderType == 3)
                        {
                            nReturn = ProcessType3(sBinary, nPos, ref fpi);
                        }
                        else
                        {
                            if (nHeaderType == 4)
                            {
                                nReturn = ProcessType4(sBinary, nPos, ref fpi);
                            }
                            else
                            {
                                if (nHeaderType == 5)
                                {
                                    nReturn = ProcessType5(sBinary, nPos, ref fpi);
                                }
                                else
                                {
                                    if (nHeaderType == 6)
                                    {
                                        nReturn = ProcessType6(sBinary, nPos, ref fpi);
                                    }
                                    else
                                    {
                                        nReturn = -1;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            return nReturn;
        }

        private int ProcessType0(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cGenID = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_0_LEN);
            if (cGenID == null)
            {
                return -1;
            }
            char[] cGenIDInt = null;
            ConvertTo(cGenID, 2, 10, ref cGenIDInt);
            Int64 nGenID = Int64.Parse(CharToString(cGenIDInt));
            fpi.nGenID = nGenID;
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_0_LEN;
            return (nPos + nReturn);
        }

        private int ProcessType1(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cExpTime = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_1_LEN);
            if (cExpTime == null)
            {
                return -1;
            }
            char[] cExpTimeInt = new char[16];
            ConvertTo(cExpTime, 2, 10, ref cExpTimeInt);
            int nExpirationTime = Int32.Parse(CharToString(cExpTimeInt));
            fpi.nExpirationTime = nExpirationTime;
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_1_LEN;
            return (nPos + nReturn);
        }

        private int ProcessType2(char[] sIn, int nPos, ref FullProductInfo fpi)
        {

            int nReturn = 0;
            char[] cProdList = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_2_LEN);
            if (cProdList == null)
            {
                return -1;
            }
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_2_LEN;
            char[] cProdCodeInt = null;
            ConvertTo(cProdList, 2, 10, ref cProdCodeInt);
            int nProdCode = Int32.Parse(CharToString(cProdCodeInt));
            GetProductsFromCode(nProdCode, ref fpi);

            return (nPos + nReturn);
        }

        private int ProcessType3(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cCRC16 = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_3_LEN);
            if (cCRC16 == null)
            {
                return -1;
            }
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_3_LEN;
            int nCRC16 = 0;
            char[] cCRC16s = null;
            ConvertTo(cCRC16, 2, 10, ref cCRC16s);
            nCRC16 = Int32.Parse(CharToString(cCRC16s));

            char[] cCheck = Mid(sIn, 0, nPos + PACKET_HEADER_LEN);
            char[] cltemp = new char[GetCharLen(cCheck)];
            cltemp = CopyFrom(cCheck);
            int nCRCCheck = GetCrc16(cltemp, (UInt16)GetCharLen(cCheck));
            if (nCRC16 != nCRCCheck)
            {
                fpi.nIsValidCheckSumm = 0;
                return -1;
            }
            fpi.nIsValidCheckSumm = 1;
            return (nPos + nReturn);
        }

        private int ProcessType4(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cProdBits = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_4_LEN);
            if (cProdBits == null)
            {
                return -1;
            }
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_4_LEN;
            for(int i = 0; i < PACKET_TYPE_4_LEN; i++)
            {
                if (FromChar(cProdBits[i]) == 1)
                {
                    UInt16 a = (UInt16)( PACKET_TYPE_4_LEN - i - 1);
                    fpi.nProducts[fpi.nProductCount] = a;
                    fpi.nProductCount++;
                }
            }
            return (nPos + nReturn);
        }

        private int ProcessType5(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cLicID = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_5_LEN);
            if (cLicID == null)
            {
                return -1;
            }
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_5_LEN;
            char[] cLic = null;
            ConvertTo(cLicID, 2, 10, ref cLic);
            int nLic = Int32.Parse(CharToString(cLic));
            fpi.nLicenseID = nLic;
            return (nPos + nReturn);
        }

        private int ProcessType6(char[] sIn, int nPos, ref FullProductInfo fpi)
        {
            int nReturn = 0;
            char[] cGenID = Mid(sIn, nPos + PACKET_HEADER_LEN, PACKET_TYPE_6_LEN);
            if (cGenID == null)
            {
                return -1;
            }
            char[] cGenIDInt = null;
            ConvertTo(cGenID, 2, 10, ref cGenIDInt);
            Int64 nGenID = Int64.Parse(CharToString(cGenIDInt));
            fpi.nGenID = nGenID;
            nReturn = PACKET_HEADER_LEN + PACKET_TYPE_6_LEN;
            return (nPos + nReturn);
        }

        private void GetProductsFromCode(int productCode, ref FullProductInfo fpi)
        {
            switch (productCode)
            {
                case (int)PRODUCTS.or:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.or;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in OrComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.orm:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.orm;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in OrmComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.mlc:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.mlc;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in MlcComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.mls:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.mls;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in MlsComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.mhs:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.mhs;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in MhsComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.dbr:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.dbr;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in DbrComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
                case (int)PRODUCTS.wkr:
                    fpi.nProducts[fpi.nProductCount] = (ushort)PRODUCTS.wkr;
                    fpi.nProductCount += 1;
                    foreach (int productIndex in WkrComponents)
                    {
                        fpi.nProducts[fpi.nProductCount] = (ushort)productIndex;
                        fpi.nProductCount += 1;
                    }
                    break;
				default:
					fpi.nProducts[fpi.nProductCount] = (ushort)productCode;
					fpi.nProductCount += 1;
					break;
            }
        }
	}
}
