/*
 * ApplicationException subtype whose constructor always supplies the fixed message "Invalid
 * Parameter".
 */
using System;

namespace SevenZip
{
   class InvalidParameterException:System.ApplicationException
	{
	   //无效的参数
	   public InvalidParameterException() : base("Invalid Parameter")
		{ 
		}
	};
}
