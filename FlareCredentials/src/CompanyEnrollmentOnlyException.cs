/*
 * Defines an exception with a fixed message. The message says a company name applies only to new
 * enrollment and should be left blank for an existing installation.
 */
namespace Flare.Credentials{using System;using System.Collections.Generic;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.Net;using System.Reflection;using System.Security.AccessControl;using System.Security.Cryptography;using System.Security.Principal;using System.Text;using System.Threading;
using System.Web.Script.Serialization;
internal sealed class CompanyEnrollmentOnlyException:Exception{internal CompanyEnrollmentOnlyException():base("Halo company name is only for new enrollment. Leave it blank for this existing installation and use Relay administrator review."){}}
}
