// One short example that joins the libraries: a data service over SQLite, a TCP echo and the packet splitter.
using System.Net;
using System.Text;
using AutoMapper;
using Common.EntityFramework.Services;
using Common.Net.Tcp;
using Common.Net.Utility;
using Common.NETCore.Utility;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Entities;
using Common.Service.Entities.Types;
using Common.Service.Interceptors;
using Common.Service.Pager.Models;
using Common.Service.Service;
using Microsoft.EntityFrameworkCore;

// Common.Service: the application says who the current user is; the audit fields take it from Session.
Session.Config.User(new SessionUser { Id = "example-user" });
// An in-memory SQLite database, with the audit and soft-delete interceptors added to every context
// built from these options.
var options = new DbContextOptionsBuilder<NoteContext>()
    .UseSqlite("Data Source=:memory:")
    .AddInterceptors(new AuditInterceptor(), new SoftDeleteInterceptor())
    .Options;
using var context = new NoteContext(options);
// An in-memory SQLite database exists only while its connection stays open, so the connection is
// opened before EnsureCreated and kept for the whole run.
context.Database.OpenConnection();
context.Database.EnsureCreated();
var mapper = new MapperConfiguration(cfg => cfg.AddProfile<NoteProfile>()).CreateMapper();
// The service gets a repository over the same context, so the later reads see what it saved.
var service = new AuditService<NoteContext, Note, NoteDto>(new Repository<NoteContext, Note>(context), mapper, new AuditDtoValidator<NoteDto>());

var first = new NoteDto { Title = "first", Priority = 1 };
var second = new NoteDto { Title = "second", Priority = 2 };
Console.WriteLine($"Added: {service.Add([first, second])}");
// The filter value is given as text, "1", and results are sorted by Priority descending, so second
// is listed before first.
var page = service.ToPage(new Page
{
    Where = [new Where { Field = nameof(NoteDto.Priority), Operator = WhereOperator.GreaterEqual, Value = "1" }],
    Order = [new Order { Field = nameof(NoteDto.Priority), Sequence = OrderSequence.DESC }]
});
Console.WriteLine($"Page 1 of {page.PageCount}, {page.TotalCount} in all: {string.Join(", ", page.Data.Select(n => $"{n.Title} (by {n.CreateBy})"))}");
// The DTO Ids are read after Add, so this relies on Add having written the generated Ids back into
// first and second.
Console.WriteLine($"Disabled: {service.Disable(first.Id!)}");
Console.WriteLine($"Deleted: {service.Delete(second.Id!)}");
// Set reads the entities directly, so the enable and delete flags left by Disable and Delete can
// be printed.
foreach (var note in service.Set().OrderBy(n => n.Title))
{
    Console.WriteLine($"  {note.Title}: enabled {note.IsEnable}, deleted {note.IsDelete}");
}

// Common.Net: a TCP server that echoes each line, and a client on a port that the OS hands out.
using var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
// Each accepted client gets its own Received handler, which sends the same bytes back.
server.Accepted += (_, client) => client.Received += (c, data) => c.Send(data);
server.StartAndAccept();
// Port 0 was asked for, so the client takes the real endpoint from the started listening socket.
using var tcpClient = new TcpClient { RemoteEndPoint = server.Server!.LocalEndPoint! };
var answer = tcpClient.SendAndReceive(Encoding.UTF8.GetBytes("hello over TCP\n"));
// TrimEnd drops the newline that was sent and echoed back.
Console.WriteLine($"TCP echo: {Encoding.UTF8.GetString(answer!).TrimEnd()}");
tcpClient.Disconnect();
server.Stop();

// Packet: two framed packets (STX ... ETX) out of one buffer.
var packet = new Packet(startFlag: [0x02], endFlag: [0x03]);
foreach (var part in packet.Parse([0x02, (byte)'A', 0x03, 0x02, (byte)'B', (byte)'C', 0x03]))
{
    Console.WriteLine($"Packet: {Convert.ToHexString(part)}");
}

public class Note : AuditEntity
{
    public string Title { get; set; } = "";
    public int Priority { get; set; }
}

public class NoteDto : AuditDto
{
    public string Title { get; set; } = "";
    public int Priority { get; set; }
}

public class NoteProfile : Profile
{
    /// <summary>
    /// ReverseMap adds the DTO-to-entity direction, so one profile serves both writes and reads.
    /// </summary>
    public NoteProfile() => CreateMap<Note, NoteDto>().ReverseMap();
}

public class NoteContext(DbContextOptions options) : AuditContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplyConfiguration(new AuditEntityType<Note>());
}
