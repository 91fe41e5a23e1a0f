/*
 * ApplicationException subtype whose constructor always supplies the fixed message "Data Error".
 */
using System;
namespace SevenZip
{
   class DataErrorException:System.ApplicationException
	{
	   public DataErrorException() : base("Data Error")
		{ 
		}
	};
}
