using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace ZingySrv.controllers
{
    /// <summary>
    /// What CydaNix.Controls calls on a node: ping, and shutdown, which stops the host after answering.
    /// </summary>
    [Route("api/system")]
    public class SystemController : ControllerBase
    {
        private readonly IHostApplicationLifetime lifetime;

        public SystemController(IHostApplicationLifetime lifetime)
        {
            this.lifetime = lifetime;
        }

        [HttpGet("ping")]
        public IActionResult Ping()
        {
            return Ok();
        }

        [HttpGet("shutdown")]
        public IActionResult Shutdown()
        {
            HttpContext.Response.OnCompleted(() =>
            {
                lifetime.StopApplication();
                return System.Threading.Tasks.Task.CompletedTask;
            });
            return Ok();
        }
    }
}
