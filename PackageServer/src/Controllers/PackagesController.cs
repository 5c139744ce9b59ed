/*
 * Serves an HTTP API under api/v1/packages for listing, downloading, uploading and deleting
 * deployment packages and their per-version config files. All storage goes through the injected
 * IPackageRepository. The constructor reads appsettings.json and passes Packages:RootPath to the
 * repository's Initialize before any action can run. Each action URL-decodes its route values,
 * checks them with IsValidId, logs with the caller's address from GetClientIp, calls the
 * repository, and maps a null or false result to 404 or 422. Downloads send the stored file hash
 * as an ETag, and unexpected exceptions become a 500 whose body includes the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PackageServer.Models;
using ServerDiagnostics;

namespace PackageServer.Controllers
{
   /// <summary>
   /// Deriving from Controller gives the actions the Ok, NotFound and StatusCode helpers and access
   /// to HttpContext and Request.
   /// </summary>
   public class PackagesController : Controller
   {
      /// <summary>
      /// Every validation failure here returns 422 (Unprocessable Entity): bad IDs, an upload with
      /// no package file, a rejected Add, and a config body with no or oversized length.
      /// </summary>
      private const int HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY = 422;
      /// <summary>
      /// Set once in the constructor from Packages:RootPath. It is used only as the argument to
      /// Initialize and in the not-found log line of GetPackages.
      /// </summary>
      private string mRootPath;

      /// <summary>
      /// Repository that does every lookup, store and delete for the actions. It is supplied by
      /// constructor injection.
      /// </summary>
      public IPackageRepository Packages { get; set; }
      /// <summary>
      /// Built from appsettings.json in the constructor. GetConfigs reads the root path from it
      /// again instead of using mRootPath.
      /// </summary>
      public IConfigurationRoot Configuration { get; set; }

      public PackagesController(
      IPackageRepository packages)
      {
         Packages = packages;

         // SetBasePath uses the process's current working directory, so the file that is read
         // depends on where the server was started. AddJsonFile without the optional flag makes
         // Build throw if appsettings.json is not there.
         var builder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json");
         Configuration = builder.Build();

         // The configuration indexer returns null for a missing key, and that null goes to
         // Initialize unchanged.
         mRootPath = Configuration["Packages:RootPath"];
         // Initialize runs each time the controller is constructed. With ASP.NET Core's default
         // controller activation, that is once per request.
         Packages.Initialize(mRootPath);
      }

      /// <summary>
      /// Liveness probe. It always returns 200 with an empty body and does not touch the
      /// repository.
      /// </summary>
      [HttpGet("api/v1/packages/alive")]
      public IActionResult GetAlive ()
      {
         Logger.TraceInfo("PackageServer", "Checking to see if I am alive");

         return Ok();
      }

      [HttpGet("api/v1/packages/settings")]
      public IActionResult GetConfigs()
      {
         // Takes the repository's ConfigSettings and fills in the request host, the configured
         // root path and the entry assembly's file version before returning it as JSON.
         Logger.TraceInfo("PackageServer", "Starting to retrieve Configuration settings for server");

         ConfigSettings settingJson = Packages.GetConfigSettings();

         // The null-conditional chain gives null when there is no HttpContext or Request, for
         // example when the controller is constructed outside a request. The check below then puts
         // a fixed message in its place.
         settingJson.Host = HttpContext?.Request?.Host.ToString();
         if(settingJson.Host == null)
         {
            settingJson.Host = "Host found. Package Server not properly configured";
         }

         // This is the same key as mRootPath. A missing key is replaced by a fixed message, so the
         // JSON field is never null.
         settingJson.PackagePath = Configuration["Packages:RootPath"];
         if (settingJson.PackagePath == null)
         {
            settingJson.PackagePath = "Package path found. Package Server not properly configured";
         }
         // GetVersion catches its own failures and returns an empty string, so this line cannot
         // make the action fail.
         settingJson.Version = GetVersion();

         Logger.TraceInfo("PackageServer", "Configuration settings for server retrieved");
         
         return Ok(settingJson);
      }

      [HttpGet("api/v1/packages")]
      public IActionResult GetPackages()
      {
         try
         {
            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting packages");
            // A null array means the repository did not find the root folder and becomes 404. An
            // empty array is still 200 with [].
            string[] packageIds = Packages.GetPackages();

            if (packageIds == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Packages folder not found (" + mRootPath + ")");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", String.Format("{0}: Returning {1} package names", GetClientIp(), packageIds.Length));
            return Ok(packageIds);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackages");
            Logger.PublishException(ex);
            // Each action's catch follows this pattern. Logger.PublishException gets the full
            // exception, while the client sees only the message text inside the 500 body.
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      [HttpGet("api/v1/packages/{packageId}")]
      public IActionResult GetPackageVersions (string packageId)
      {
         try
         {
            // The route value is decoded here before validation, so percent-encoded characters are
            // checked in their decoded form. For example, a%2Fb becomes a/b and IsValidId then
            // rejects it for the '/'. WebUtility.UrlDecode also turns '+' into a space.
            packageId = System.Net.WebUtility.UrlDecode(packageId);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting versions for package " + packageId);
            // The log treats null as a missing package folder, which becomes 404. The version
            // strings are returned in whatever order the repository gives.
            string[] versions = Packages.GetPackageVersions(packageId);

            if (versions == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package folder not found for package " + packageId);
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", String.Format("{0}: Returning {1} version numbers for package {2}", GetClientIp(), versions.Length, packageId));
            return Ok(versions);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackageVersions");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }



      //In order to test the Upload Package functionality through UI without having to build a real package
      //Added a DummyPackage API method which returns a NotModified or NotFound or a Dummy Payload depending on the version that was requested
      [HttpGet("api/v1/packages/DummyPackage/{packageVersion}")]
      public IActionResult GetPackageDummy(string packageVersion)
      {
         // Attribute routing ranks a literal segment above a parameter, so a GET for
         // DummyPackage/{version} is handled here and not by GetPackage.
         try
         {
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting dummy package for version " + packageVersion);
            switch(packageVersion)
            {
               case "1.1.1.1":
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Dummy package " + packageVersion + " will return NotModified");
                  return new StatusCodeResult(304);

               case "2.2.2.2":
                  // The ETag value keeps its surrounding double quotes. The comparison below is
                  // exact string equality, so a client must send If-None-Match with the quotes
                  // included to get 304.
                  String dummyHash = "\"DummyHash\"";
                  var headers = this.HttpContext.Request.Headers;
                  if (headers.Keys.Contains("If-None-Match"))
                  {
                     if (headers["If-None-Match"].ToString() == dummyHash)
                     {
                        Logger.TraceInfo("PackageServer", GetClientIp() + ": Dummy package " + packageVersion + " ETag matched, will return NotModified");
                        return new StatusCodeResult(304);
                     }
                  }

                  // The ETag goes on the response before the file result is returned, so the 200
                  // download carries the tag a client will echo back next time.
                  HttpContext.Response.ContentType = "application/octet-stream";
                  HttpContext.Response.Headers.Add("ETag", new string[] { dummyHash });

                  // The payload is a fixed ASCII text sent as an octet-stream attachment named
                  // Dummy.txt.
                  byte[] fileContent = Encoding.ASCII.GetBytes("Some dummy text for the file.");
                  var dummyFileContent = new FileContentResult(fileContent, "application/octet-stream") { FileDownloadName = "Dummy.txt" };
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Dummy package " + packageVersion + " returning dummy file");
                  return dummyFileContent;

               default:
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Dummy package " + packageVersion + " will return NotFound");
                  return NotFound();
            }
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackageDummy");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Downloads the stored file for one package version. The ID is validated before the version,
      /// so a request with both invalid reports only the ID.
      /// </summary>
      [HttpGet("api/v1/packages/{packageId}/{packageVersion}")]
      public IActionResult GetPackage(string packageId, string packageVersion)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting package " + packageId + "/" + packageVersion);
            // Null means this id/version pair is not stored, which becomes 404 before any header
            // work.
            Package package = Packages.GetPackage(packageId, packageVersion);

            if (package == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package " + packageId + "/" + packageVersion + " not found");
               return NotFound();
            }

            // This handles a conditional GET. If the client's If-None-Match equals the stored
            // FileHash exactly, the action returns 304 with no body. Otherwise it sends the full
            // file with FileHash as its ETag. For example, a client that saved ETag X from an
            // earlier download and sends If-None-Match: X gets 304.
            var headers = this.HttpContext.Request.Headers;
            if (headers.Keys.Contains("If-None-Match"))
            {
               // FileHash is compared in its stored form, so a match depends on the client echoing
               // back exactly the ETag string sent earlier. Multiple header values are joined by
               // ToString and will not match.
               if (headers["If-None-Match"].ToString() == package.FileHash)
               {
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Package " + packageId + "/" + packageVersion + " ETag matched, will return NotModified");
                  return new StatusCodeResult(304);
               }
            }
        
            HttpContext.Response.ContentType = "application/octet-stream";
            HttpContext.Response.Headers.Add("ETag", new string[] { package.FileHash });

            // The whole package is sent from an in-memory byte array. FileDownloadName adds a
            // Content-Disposition attachment header with the stored PackageName.
            var fileContentResult = new FileContentResult(package.Content, "application/octet-stream") { FileDownloadName = package.PackageName };
            Logger.TraceInfo("PackageServer", GetClientIp() + ": Returning package " + packageId + "/" + packageVersion);
            return fileContentResult;
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackage");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// The package is loaded only to confirm it exists, and the manifest is then fetched
      /// separately. This gives two distinct 404 cases: package missing, and manifest missing or
      /// blank.
      /// </summary>
      [HttpGet("api/v1/packages/{packageId}/{packageVersion}/manifest")]
      public IActionResult GetPackageManifest(string packageId, string packageVersion)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting package manifest for " + packageId + "/" + packageVersion);

            Package package = Packages.GetPackage(packageId, packageVersion);

            if (package == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package " + packageId + "/" + packageVersion + " not found");
               return NotFound();
            }

            var manifestXml = Packages.GetPackageManifestXml(packageId, packageVersion);

            // A manifest that is only whitespace counts as not found, the same as null.
            if (string.IsNullOrWhiteSpace(manifestXml))
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Manifest for package " + packageId + "/" + packageVersion + " not found");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Returning package manifest for " + packageId + "/" + packageVersion);
            // The XML is returned as a plain string result, so MVC's output formatters choose the
            // content type. It is not set to an XML type here.
            return Ok(manifestXml);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackageManifest");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// The literal PackagesByName segment outranks {packageVersion} in routing. A GET for
      /// {packageId}/PackagesByName therefore always reaches this action, not GetPackage.
      /// </summary>
      [HttpGet("api/v1/packages/{packageId}/PackagesByName")]
      public IActionResult GetVersionPackagesByName(string packageId)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting package names for versions of package " + packageId);
            // The dictionary is serialized as a JSON object. Null becomes 404, and the logged
            // count is the number of entries.
            Dictionary<string, string> publishedPackages = Packages.GetVersionPackagesByName(packageId);

            if (publishedPackages == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package folder not found for package " + packageId);
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", String.Format("{0}: Returning {1} package names for package {2}", GetClientIp(), publishedPackages.Count, packageId));
            return Ok(publishedPackages);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetVersionPackagesByName");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      //In order to test the Upload Package functionality through UI without having to build a real package
      //Added a DummyPackage API method which returns a NotModified or NotFound or a Dummy Payload depending on the version that was requested
      [HttpPost("api/v1/packages/DummyPackage/{packageVersion}")]
      public async Task<IActionResult> PostPackageDummy(List<Microsoft.AspNetCore.Http.IFormFile> filesList, string packageVersion)
      {
         // The uploaded files are never read, so this only exercises a client's upload path. The
         // same version strings as the dummy GET select the outcome.
         try
         {
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Post of dummy package " + packageVersion + ", payload will be ignored.");
            switch(packageVersion)
            {
               case "1.1.1.1":
               case "2.2.2.2":
                  // The anonymous object has the same four property names as the response of
                  // PostPackage, so a client that parses a real upload result can parse this one.
                  var dummyUploadResponce = new { PackageId = "DummyPackage", PackageVersion = packageVersion, PackageName = "DummyPackage", FileHash = "DummyHash" };
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Post of dummy package " + packageVersion + " result: " + JsonConvert.SerializeObject(dummyUploadResponce));

                  return Ok(dummyUploadResponce);

               default:
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Dummy package " + packageVersion + " will return NotFound");
                  return NotFound();
            }
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in PostPackageDummy");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Accepts a multipart upload with one package file (.raltarix) and any number of .config or
      /// .xml files, builds a Package from them, and stores it through the repository's Add.
      /// </summary>
      [HttpPost("api/v1/packages/{packageId}/{packageVersion}")]
      public async Task<IActionResult> PostPackage(List<Microsoft.AspNetCore.Http.IFormFile> filesList, string packageId, string packageVersion)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Post of package " + packageId + "/" + packageVersion + ".");

            IEnumerable<Microsoft.AspNetCore.Http.IFormFile> files;

            // Model binding fills filesList only from form fields named to match the parameter.
            // When it is empty, every file in the form is used, whatever its field name.
            if (filesList.Count >= 1)
            {
               files = filesList;
            }
            else
            {
               files = HttpContext.Request.Form.Files;
            }

            var configs = new List<PackageConfig>();
            Package package = null;
            
            foreach (var file in files)
            {
               // The extension is lowercased before comparing, so Pkg.RALTARIX counts as a
               // package. A name with no dot gives an empty extension and falls to the
               // unrecognized branch.
               var extension = Path.GetExtension(file.FileName).ToLower();
               // Each .raltarix file replaces the previous package object, so with several in one
               // form only the last one is kept.
               if (extension == ".raltarix")
               {
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Receiving Package file " + file.FileName + ".");
                  using (var stream = new MemoryStream())
                  {
                     // The whole file is buffered in memory. ToArray copies the bytes out, so
                     // Content stays valid after the stream is disposed. FileHash starts empty, so
                     // any hash in the final response must come from Add setting it on this same
                     // object.
                     await file.CopyToAsync(stream);

                     package = new Package
                     {
                        PackageId = packageId,
                        PackageVersion = packageVersion,
                        PackageName = file.FileName,
                        FileHash = string.Empty,
                        Content = stream.ToArray(),
                        Configs = null
                     };
                  }
               }
               else if (extension == ".config" || extension == ".xml")
               {
                  Logger.TraceInfo("PackageServer", GetClientIp() + ": Receiving config file " + file.FileName + ".");
                  using(var stream = new MemoryStream())
                  {
                     await file.CopyToAsync(stream);
                     // Config bytes are decoded as UTF-8. ConfigId is the file name without its
                     // extension, so web.config and web.xml both produce the id web, and both are
                     // added to the list.
                     string content = Encoding.UTF8.GetString(stream.ToArray());
                     PackageConfig config = new PackageConfig
                     {
                        ConfigId = Path.GetFileNameWithoutExtension(file.FileName),
                        ConfigContent = content
                     };

                     configs.Add(config);
                  }
               }
               else
               {
                  // An unrecognized file is logged and skipped and does not fail the request.
                  Logger.TraceError("PackageServer", GetClientIp() + ": Unrecognized file " + file.FileName + ".");
               }
            }

            // Config files alone are not enough. Without a .raltarix file the request gets 422 and
            // nothing is stored.
            if (package == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": No package file in payload.");
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package was not sent to the Package Server. Please try to deploy your package again.");
            }

            package.Configs = configs.ToArray();
            // Configs are attached only after the loop, so config files may come before or after
            // the package file in the form. If Add returns false, its errorMessage becomes the 422
            // body.
            if (!Packages.Add(package, out string errorMessage))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, errorMessage);
            }

            // The response carries the identity fields and hash, read after Add, but not the
            // content or the configs.
            var packageResponseJson = new { package.PackageId, package.PackageVersion, package.PackageName, package.FileHash };
            Logger.TraceInfo("PackageServer", GetClientIp() + ": Post of package " + packageId + "/" + packageVersion + " result: " + JsonConvert.SerializeObject(packageResponseJson));

            return Ok(packageResponseJson);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in PostPackage");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Deletes by package ID alone, using the one-argument Remove. False from the repository
      /// becomes 404, and true becomes 200 with no body.
      /// </summary>
      [HttpDelete("api/v1/packages/{packageId}")]
      public IActionResult DeletePackage(string packageId)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Deleting package " + packageId + ".");
            var removed = Packages.Remove(packageId);
            if (!removed)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package " + packageId + " not found for deletion.");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Package " + packageId + " deleted.");
            return Ok();
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in DeletePackage");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Same flow as the ID-only delete, but it validates a version segment as well and calls the
      /// two-argument Remove.
      /// </summary>
      [HttpDelete("api/v1/packages/{packageId}/{packageVersion}")]
      public IActionResult DeletePackage(string packageId, string packageVersion)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Deleting package version " + packageId + "/" + packageVersion + ".");
            var removed = Packages.Remove(packageId, packageVersion);
            if (!removed)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Package version " + packageId + "/" + packageVersion + " not found for deletion.");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Package version " + packageId + "/" + packageVersion + " deleted.");
            return Ok();
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in DeletePackage");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// GET routes for manifest and configs have the same shape but literal third segments, and
      /// routing ranks literals higher. A config whose id is manifest or configs is therefore
      /// served by those actions, not this one.
      /// </summary>
      [HttpGet("api/v1/packages/{packageId}/{packageVersion}/{configId}")]
      public IActionResult GetPackageConfig(string packageId, string packageVersion, string configId)
      {
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);
            configId = System.Net.WebUtility.UrlDecode(configId);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            if (!IsValidId(configId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The config ID - " + configId + " is invalid. Please correct the config number and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting config " + packageId + "/" + packageVersion + "/" + configId + ".");
            // Null means no such config and becomes 404. Otherwise the returned config object is
            // serialized as the JSON body.
            var config = Packages.GetPackageConfig(packageId, packageVersion, configId);
            if (config == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Config " + packageId + "/" + packageVersion + "/" + configId + " not found.");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Config " + packageId + "/" + packageVersion + "/" + configId + " returned.");
            return Ok(config);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackageConfig");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      [HttpPost("api/v1/packages/{packageId}/{packageVersion}/{configId}")]
      public async Task<IActionResult> PostPackageConfig(string packageId, string packageVersion, string configId)
      {
         // Stores one config from the raw request body rather than from a form. The body's bytes,
         // decoded as UTF-8, become the config's content.
         try
         {
            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);
            configId = System.Net.WebUtility.UrlDecode(configId);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            if (!IsValidId(configId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The config ID - " + configId + " is invalid. Please correct the config number and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Saving config " + packageId + "/" + packageVersion + "/" + configId + ".");

            var contentLength = this.Request.ContentLength;
            // The body size comes only from the Content-Length header. A request without one, such
            // as a chunked upload, gets 422 before anything is read.
            if (!contentLength.HasValue)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": No config value received for " + packageId + "/" + packageVersion + "/" + configId + ".");
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "No config value received for " + packageId + "/" + packageVersion + "/" + configId + ".");
            }

            long length = contentLength.Value;
            // The length must fit an int because it sizes a single byte array. For example, a
            // declared 3,000,000,000 bytes is larger than int.MaxValue (2,147,483,647) and is
            // refused.
            if (length > int.MaxValue)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Config value too large for " + packageId + "/" + packageVersion + "/" + configId + ".");
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "Config value too large for " + packageId + "/" + packageVersion + "/" + configId + ".");
            }

            int intLength = (int)length;
            byte[] buffer = new byte[intLength];
            // ReadAtLeastAsync keeps reading until intLength bytes arrive. With its default
            // arguments it throws EndOfStreamException if the body ends early, and the catch turns
            // that into a 500. A Content-Length of 0 gives an empty string that is still saved.
            await Request.Body.ReadAtLeastAsync(buffer, intLength);
            string configContent = Encoding.UTF8.GetString(buffer);

            // Any false result from SetPackageConfig becomes 422, whatever the repository's reason
            // was.
            bool success = Packages.SetPackageConfig(packageId, packageVersion, configId, configContent);
            if (!success)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Unable to save config " + packageId + "/" + packageVersion + "/" + configId + ".");
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "Unable to save config " + packageId + "/" + packageVersion + "/" + configId + ".");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Config " + packageId + "/" + packageVersion + "/" + configId + " received.");
            return Ok();
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in PostPackageConfig");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Lists the configs of one package version. The literal configs segment takes this GET away
      /// from GetPackageConfig's {configId} route.
      /// </summary>
      [HttpGet("api/v1/packages/{packageId}/{packageVersion}/configs")]
      public IActionResult GetconfigList(string packageId, string packageVersion)
      {
         try
         {

            packageId = System.Net.WebUtility.UrlDecode(packageId);
            packageVersion = System.Net.WebUtility.UrlDecode(packageVersion);

            if (!IsValidId(packageId))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The deployment package ID - " + packageId + " is invalid. The ProjectID has a space or invalid characters.");
            }

            if (!IsValidId(packageVersion))
            {
               return StatusCode(HTTP_STATUS_CODE_UNPROCESSABLE_ENTITY, "The version ID - " + packageVersion + " is invalid. Please correct the build number on the Project properties screen and publish the package again.");
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Getting package config List " + packageId + "/" + packageVersion);
            // Null from GetConfigList becomes 404. Otherwise the collection is returned as JSON.
            var configs = Packages.GetConfigList(packageId, packageVersion);
            if (configs == null)
            {
               Logger.TraceError("PackageServer", GetClientIp() + ": Configs for " + packageId + "/" + packageVersion + " not found.");
               return NotFound();
            }

            Logger.TraceInfo("PackageServer", GetClientIp() + ": Configs for " + packageId + "/" + packageVersion + " returned.");
            return Ok(configs);
         }
         catch (Exception ex)
         {
            Logger.TraceError("Packages", GetClientIp() + ": Exception in GetPackageConfig");
            Logger.PublishException(ex);
            return StatusCode(500, "An internal server error has occurred: " + ex.Message + ".");
         }
      }

      /// <summary>
      /// Returns whatever GetLastLog gives. There is no try/catch, so an exception here is left to
      /// the ASP.NET Core pipeline instead of the 500-with-message handling used by the other
      /// actions.
      /// </summary>
      [HttpGet("api/v1/packages/readLog")]
      public IActionResult GetLog()
      {
         Logger.TraceInfo("PackageServer", "Starting to retrieve Logs");

         var log = Packages.GetLastLog();
         Logger.TraceInfo("PackageServer", "Logs Retrieved");
         return Ok(log);
      }


      private bool IsValidId(string id)
      {
         if (string.IsNullOrWhiteSpace(id))
         {
            return false;
         }

         if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Returns an empty string when there is no HttpContext, connection or remote address, so
      /// those log lines begin with ": ". The address is the directly connected peer; no forwarding
      /// header is read.
      /// </summary>
      private string GetClientIp()
      {
         if (this.HttpContext?.Connection?.RemoteIpAddress == null)
            return string.Empty;

         return this.HttpContext.Connection.RemoteIpAddress.ToString();
      }

      /// <summary>
      /// Reads the file version attribute of the entry assembly. If there is no entry assembly or
      /// no such attribute, the null dereference throws, the exception is logged, and the result is
      /// an empty string.
      /// </summary>
      private string GetVersion()
      {
         try
         {
            return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
         }
         catch (Exception ex)
         {
            Logger.TraceError("PackageServer", "Failed to get Package Server Version.");
            Logger.PublishException(ex);
            return String.Empty;
         }
      }
   }
}
