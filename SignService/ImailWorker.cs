/*
 * Contract for a mail worker that gets the configuration and then runs one Process pass.
 */
using SignService.Model;

namespace SignService;

public interface ImailWorker
{
    ConfigOptions config { get; set; }
    void Process();
}
