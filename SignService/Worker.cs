/*
 * Runs the mail side of the service as a hosted background task. When UseMail is on, it starts one
 * long-running loop per configured mailbox. Each pass of a loop builds a fresh mail worker through
 * MailClientManager, gives it the shared configuration, runs Process once, logs and swallows any
 * error, and then waits 30 seconds or until shutdown. ExecuteAsync finishes only after every loop
 * has seen cancellation.
 */
using SignService.Model;

namespace SignService;

public class Worker : BackgroundService
{
    private ConfigOptions startConfig;
    /// <summary>
    /// Null when mail is off; ExecuteAsync then does nothing.
    /// </summary>
    private List<Task>? WorkerList;
    public Worker(ConfigOptions config)
    {
        startConfig = config;
        if (startConfig.UseMail)
        {
            WorkerList = new List<Task>(config.MailOptions.Count);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            if (startConfig.UseMail && WorkerList is not null)
            {
                foreach (var item in startConfig.MailOptions)
                {
                    // Each loop blocks its own thread for the life of the service; item is a fresh
                    // variable per iteration, so each loop keeps its own mailbox.
                    WorkerList.Add(Task.Factory.StartNew(() =>
                    {
                        Program.Logger.Info($"Старт потока обработки {item.NameMailOption}");
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            try
                            {
                                var mailWorker = new MailClientManager(item).worker;
                                mailWorker.config = startConfig;
                                mailWorker.Process();
                            }
                            catch (Exception ex)
                            {
                                Program.Logger.Info(ex.Message);
                                Program.Logger.Info($"Ошибка потока обработки {item.NameMailOption}");
                            }
                            // WaitOne returns early once shutdown is requested, so the pause does
                            // not delay stopping; a Process call already running is not
                            // interrupted.
                            stoppingToken.WaitHandle.WaitOne(new TimeSpan(0, 0, 30));
                        }
                    }));
                }
                // With no mailboxes configured, the list is empty and this completes at once.
                await Task.WhenAll(WorkerList.ToArray());//ждём завершения всех потоков
            }
        }
        catch
        {
            Program.Logger.Error("Ошибка работы почтового сервиса");
        }
    }
}
