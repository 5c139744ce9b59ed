/*
 * Starts the web host with MVC controllers and a single shared package repository.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PackageServer.Models;

namespace PackageServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers();
            // As a singleton, one repository instance and its base path serve every request.
            builder.Services.AddSingleton<IPackageRepository, PackageRepository>();

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
