// Stand-in for the maker's Braroro.Elvovia.TC.Libs.MicroserviceChassis library: hosts a microservice on ASP.NET Core.
using System;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        /// <summary>
        /// Builds the web host with the factory's registrations (settings from appsettings.json) and runs it.
        /// </summary>
        public static async Task Main(IDependencyFactory dependencyFactory)
        {
            var builder = WebApplication.CreateBuilder(Environment.GetCommandLineArgs().Skip(1).ToArray());
            var mvc = builder.Services.AddControllers().AddXmlSerializerFormatters();
            mvc.PartManager.ApplicationParts.Clear();
            builder.Services.AddCors(options => options.AddPolicy("allowAny", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            dependencyFactory.ConfigureServices(builder.Services);

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();
            await app.RunAsync();
        }
    }
}
