/*
 * Support tickets kept by SupportTicketStore: numbering, attachments and deletion.
 */
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class SupportTicketStoreTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, which Dispose deletes afterwards.
    /// </summary>
    private readonly TempDirectory _temp = new();

    [Fact]
    public async Task Tickets_are_numbered_without_reusing_a_deleted_number_and_image_attachments_are_photos()
    {
        var store = new SupportTicketStore(_temp.Combine("support"));
        var photo = _temp.WriteFile("shot.PNG", "png bytes");
        var notes = _temp.WriteFile("notes.txt", "text");

        var first = await store.AddAsync(new SupportTicket { Name = "Ana" }, null);
        var second = await store.AddAsync(new SupportTicket { Name = "Bia" }, photo);
        // Ticket 2 is deleted so that the next add can show whether its number gets reused.
        Assert.True(await store.DeleteAsync(second.Id));
        var third = await store.AddAsync(new SupportTicket { Name = "Caio" }, notes);

        Assert.Equal((1, 3), (first.Id, third.Id));
        Assert.Null(first.AttachmentPath);
        Assert.Equal(second.AttachmentPath, second.Foto);
        // The uppercase extension of shot.PNG is kept as is in the stored attachment path.
        Assert.EndsWith(".PNG", second.AttachmentPath);
        // Deleting the ticket also removes its stored copy of the attachment.
        Assert.False(File.Exists(store.GetAttachmentFullPath(second.AttachmentPath!)));
        // The .txt attachment is still stored, as the read below shows, but is not exposed as
        // Foto.
        Assert.Null(third.Foto);
        Assert.Equal("text", File.ReadAllText(store.GetAttachmentFullPath(third.AttachmentPath!)));
        Assert.Equal(["Ana", "Caio"], (await store.ReadAllAsync()).Select(ticket => ticket.Name).ToArray());
        // A second delete of the same id reports false.
        Assert.False(await store.DeleteAsync(second.Id));
    }

    [Fact]
    public async Task Empty_missing_and_oversized_attachments_are_refused_without_storing_the_ticket()
    {
        var store = new SupportTicketStore(_temp.Combine("support"));
        var empty = _temp.WriteFile("empty.txt", string.Empty);
        var large = _temp.Combine("large.bin");
        // 10 * 1024 * 1024 + 1 is 10,485,761 bytes, one byte over 10 MiB, and the test expects
        // this size to be refused.
        File.WriteAllBytes(large, new byte[10 * 1024 * 1024 + 1]);

        await Assert.ThrowsAsync<InvalidDataException>(() => store.AddAsync(new SupportTicket(), empty));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.AddAsync(new SupportTicket(), large));
        await Assert.ThrowsAsync<FileNotFoundException>(() => store.AddAsync(new SupportTicket(), _temp.Combine("none.txt")));
        // Id 1 here shows that the three refused adds neither stored a ticket nor used up a
        // number.
        var ticket = await store.AddAsync(new SupportTicket(), null);

        Assert.Equal(1, ticket.Id);
        Assert.Single(await store.ReadAllAsync());
    }

    /// <summary>
    /// Removes the temporary folder along with everything the stores wrote into it.
    /// </summary>
    public void Dispose() => _temp.Dispose();
}
