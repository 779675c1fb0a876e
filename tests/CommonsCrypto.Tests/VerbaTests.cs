/*
 * Runs VerbaCrypto through session setup, encryption, signatures, imito values and key management
 * on key sets built for each test. The constructor lays out holders A, B and C under a fresh
 * temporary root, each with a folder of secret keys, plus a shared base directory holding all
 * their public key records. Dispose deletes the root, and xunit builds a new instance for every
 * test, so no test sees another test's files. Each session is opened on one holder's folder and
 * the base directory.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Commons.Crypto.Verba;
using Xunit;

namespace CommonsCrypto.Tests;

/// <summary>
/// The Verba part of Commons.Crypto through VerbaCrypto on the stand-in stubs/verba. Its sessions are the process's, so
/// every Verba test is in this class, whose tests xunit runs one at a time. Keys are made as the stand-in
/// keeps them (stubs/verba/verba.c): holders A, B, C of series 000001, each a folder with its secret keys,
/// their public keys in one directory.
/// </summary>
public sealed class VerbaTests : IDisposable
{
    /// <summary>
    /// Holder IDs are the series followed by a four-digit number: A is 0001, B is 0002 and C is
    /// 0003 in series 000001.
    /// </summary>
    const string Series = "000001", A = "0000010001", B = "0000010002", C = "0000010003";
    readonly string root = Directory.CreateTempSubdirectory("verba").FullName;
    readonly string dir;

    public VerbaTests()
    {
        dir = Directory.CreateDirectory(Path.Combine(root, "base")).FullName;
        foreach (var id in new[] { A, B, C })
        {
            Directory.CreateDirectory(Folder(id));
            // Each holder gets two keys: its own ID marked 'E' and the ID plus 01 marked 'S'. The
            // tests later see the first as the encryption ID and the second as the signer.
            foreach (var (keyId, kind) in new[] { (id, 'E'), (id + "01", 'S') })
            {
                // A public record is 304 bytes: the ASCII key ID at 0 (ten characters for E keys,
                // twelve for S keys), the kind letter at 13, the SHA-256 of the secret key at 15
                // to 46, and the alias Holder plus the ID from 47.
                byte[] secret = RandomNumberGenerator.GetBytes(32), open = new byte[304];
                File.WriteAllBytes(Path.Combine(Folder(id), keyId + ".key"), secret);
                Encoding.ASCII.GetBytes(keyId).CopyTo(open, 0);
                open[13] = (byte)kind;
                SHA256.HashData(secret).CopyTo(open, 15);
                Encoding.ASCII.GetBytes("Holder " + keyId).CopyTo(open, 47);
                File.WriteAllBytes(Path.Combine(dir, keyId + ".pub"), open);
            }
        }
    }

    public void Dispose() => Directory.Delete(root, true);

    string Folder(string id) => Path.Combine(root, id);

    string FileOf(string name, byte[] data)
    {
        string path = Path.Combine(root, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Runs call, requires a VerbaException and returns its code, so a test can compare codes in
    /// one line.
    /// </summary>
    static VerbaErrorCode Code(Action call) => Assert.Throws<VerbaException>(call).ErrorCode;

    [Fact]
    public void A_session_refuses_missing_folders_and_a_refused_one_leaves_the_open_session()
    {
        var missing = Assert.Throws<VerbaException>(() => new VerbaCrypto(Folder("none"), dir));
        Assert.Equal((VerbaErrorCode.E_KEY_NOT_FOUND, "Ключ не найден (или искажен)."), (missing.ErrorCode, missing.Message));
        // A valid key folder with a missing public key directory fails differently, with
        // ERR_FIND_SPR.
        Assert.Equal(VerbaErrorCode.ERR_FIND_SPR, Code(() => new VerbaCrypto(Folder(A), Folder("none"))));

        var verba = new VerbaCrypto(Folder(A), dir);
        // A forced collection while verba is still in use must not end its session, so GetCurrID
        // still answers afterwards.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.Equal(A, verba.GetCurrID(true));
        verba.Dispose();
        // After Dispose, calls on the same instance fail with E_INIT.
        Assert.Equal(VerbaErrorCode.E_INIT, Code(() => verba.GetCurrID(true)));

        // an instance left to its finalizer after another one ended the session: its failing shutdown stays there
        LeaveToFinalizer();
        new VerbaCrypto(Folder(A), dir).Dispose();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// NoInlining keeps the new instance confined to this method, so once it returns nothing in the
    /// test references the instance and the collection that follows can finalize it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LeaveToFinalizer() => _ = new VerbaCrypto(Folder(A), dir);

    [Fact]
    public void Encrypted_buffer_and_file_open_for_a_listed_recipient_only()
    {
        byte[] data = Encoding.UTF8.GetBytes("Документ для абонента B"), encrypted;
        string plain = FileOf("plain", data), sealedFile = Path.Combine(root, "sealed"), opened = Path.Combine(root, "opened");
        using (var verba = new VerbaCrypto(Folder(A), dir))
        {
            encrypted = verba.EncryptBuffer(data, dir, [B]);
            verba.EncryptFile(plain, sealedFile, dir, [B]);
            // The sender ID is A's E key, not its signing key A01.
            Assert.Equal((A, A), (verba.GetMemSenderID(encrypted), verba.GetFileSenderID(sealedFile)));
            // The recipient list holds 2, B's number within the series, and the series comes back
            // separately as 000001.
            Assert.Equal(new short[] { 2 }, verba.GetCryptKeysM(encrypted, out var series));
            Assert.Equal(Series, series);
            Assert.Equal(new short[] { 2 }, verba.GetCryptKeysF(sealedFile, out series));
            Assert.Equal(Series, series);
            Assert.Equal(VerbaErrorCode.E_MEM_NOT_ENCRYPTED, Code(() => verba.GetMemSenderID(data)));
        }
        using (var verba = new VerbaCrypto(Folder(B), dir))
        {
            // Each decrypt gets a clone of encrypted, so later calls start from the same bytes
            // whatever DecryptBuffer does with its input.
            Assert.Equal(data, verba.DecryptBuffer((byte[])encrypted.Clone(), B, dir));
            verba.DecryptFile(sealedFile, opened, B, dir);
            Assert.Equal(data, File.ReadAllBytes(opened));
            var changed = (byte[])encrypted.Clone();
            // Flipping the last bit breaks the imito check, which is reported as E_IMMITO.
            changed[^1] ^= 1;
            Assert.Equal(VerbaErrorCode.E_IMMITO, Code(() => verba.DecryptBuffer(changed, B, dir)));
        }
        using (var verba = new VerbaCrypto(Folder(C), dir))
        {
            Assert.Equal(VerbaErrorCode.E_KEY_NOT_FOUND, Code(() => verba.DecryptBuffer((byte[])encrypted.Clone(), C, dir)));
            // C's session cannot open the file even when asked to act as B, since B's secret key
            // is not in C's folder.
            Assert.Equal(VerbaErrorCode.E_KEY_NOT_FOUND, Code(() => verba.DecryptFile(sealedFile, opened, B, dir)));
        }
    }

    [Fact]
    public void Signatures_check_good_on_their_data_and_bad_on_changed_data()
    {
        byte[] data = Encoding.UTF8.GetBytes("Подписанный документ"), other = Encoding.UTF8.GetBytes("Другой документ");
        string doc = FileOf("doc", data), signedFile = Path.Combine(root, "doc.signed"), separate = Path.Combine(root, "doc.sig");
        using var verba = new VerbaCrypto(Folder(A), dir);
        string signer = "";
        byte[] signed = verba.SignMemEx(data, true, ref signer);
        // SignMemEx fills signer with the S key, A plus 01.
        Assert.Equal(A + "01", signer);
        var status = Assert.Single(verba.check_mem_sign(signed));
        // Status 0 means a good signature, and the alias equals the one the constructor wrote at
        // offset 47 of the public record.
        Assert.Equal((signer, "Holder " + signer, 0), (status.Name, status.Alias, (int)status.Status));
        Assert.Equal(signer, Assert.Single(verba.GetMemSignInfo(signed)).nump);
        Assert.Equal(data, verba.RemoveSignMem((byte[])signed.Clone()));
        signed[0] ^= 1;
        // One flipped bit turns the status to 1 instead of throwing, while unsigned data throws
        // E_MEM_NOT_SIGNED.
        Assert.Equal(1, Assert.Single(verba.check_mem_sign(signed)).Status);
        Assert.Equal(VerbaErrorCode.E_MEM_NOT_SIGNED, Code(() => verba.check_mem_sign(data)));

        verba.SignFile(doc, signedFile, ref signer);
        Assert.Equal(0, Assert.Single(verba.check_file_sign(signedFile)).Status);
        Assert.Equal(0, Assert.Single(verba.check_file_sign_ex(signedFile, dir, [signer])).Status);
        Assert.Equal(signer, Assert.Single(verba.GetFileSignInfo(signedFile)).nump);
        // Flips the lowest bit of the signed file's first byte, in place on disk.
        File.WriteAllBytes(signedFile, [.. File.ReadAllBytes(signedFile).Select((b, i) => i == 0 ? (byte)(b ^ 1) : b)]);
        Assert.Equal(1, Assert.Single(verba.check_file_sign(signedFile)).Status);

        byte[] signature = verba.SignDocumentSeparate(data, null);
        Assert.Equal(0, Assert.Single(verba.VerifyDocumentSeparate(data, signature)).Status);
        // A detached signature is checked against whatever data is given, so different data gives
        // status 1.
        Assert.Equal(1, Assert.Single(verba.VerifyDocumentSeparate(other, signature)).Status);
        verba.SignFileSeparate(doc, separate, ref signer);
        Assert.Equal(A + "01", signer);
        Assert.Equal(0, Assert.Single(verba.CheckFileSeparate(doc, separate)).Status);
        Assert.Equal(1, Assert.Single(verba.CheckFileSeparate(FileOf("other", other), separate)).Status);
    }

    [Fact]
    public void Imito_follows_the_data_and_the_key()
    {
        byte[] data = Encoding.UTF8.GetBytes("Данные"), changed = Encoding.UTF8.GetBytes("Данные!");
        string file = FileOf("data", data), changedFile = FileOf("changed", changed);
        using var verba = new VerbaCrypto(Folder(A), dir);
        // 1 and 2 are holder numbers within Series, and A's session holds the keys of number 1.
        uint pair = verba.ImitoFile(file, 1, 2, Series);
        // The file and memory forms give the same value for the same bytes and key pair.
        Assert.Equal(pair, verba.ImitoMem(data, 1, 2, Series));
        Assert.NotEqual(pair, verba.ImitoMem(changed, 1, 2, Series));
        Assert.NotEqual(pair, verba.ImitoFile(file, 1, 3, Series));
        // The pair 2 and 3 leaves out A's number 1 and is refused with E_KEY_NOT_FOUND.
        Assert.Equal(VerbaErrorCode.E_KEY_NOT_FOUND, Code(() => verba.ImitoMem(data, 2, 3, Series)));

        byte[]? key = null;
        // key starts null and is passed by reference to the later calls, which must give the same
        // value for the same data.
        uint password = verba.ImitoMemOnPassword(data, ref key);
        Assert.Equal(password, verba.ImitoFileOnPassword(file, ref key));
        Assert.NotEqual(password, verba.ImitoFileOnPassword(changedFile, ref key));
        // ImitoFileOnGK takes no key arguments and still follows the data.
        Assert.NotEqual(verba.ImitoFileOnGK(file), verba.ImitoFileOnGK(changedFile));
    }

    [Fact]
    public void Keys_show_in_driver_slots_copies_and_directories()
    {
        using var verba = new VerbaCrypto(Folder(A), dir);
        // true asks for the encryption ID and false for the signing ID; GetKeyFromFlop(false) also
        // gives the signing ID.
        Assert.Equal((A, A + "01", A + "01"), (verba.GetCurrID(true), verba.GetCurrID(false), verba.GetKeyFromFlop(false)));

        // InitKey loads B's folder into a driver slot. Loading the same key again is refused with
        // E_REDEFINE, and ResetKey empties the slot.
        verba.InitKey(Folder(B));
        var slot = Assert.Single(verba.GetDrvInfo());
        Assert.Equal((B, B + "01"), (slot.num, slot.nump));
        Assert.Equal(VerbaErrorCode.E_REDEFINE, Code(() => verba.InitKey(Folder(B))));
        verba.ResetKey(B);
        Assert.Empty(verba.GetDrvInfo());
        Assert.Equal(VerbaErrorCode.E_KEY_NOT_FOUND, Code(() => verba.ResetKey(B)));

        string copy = Path.Combine(root, "copy");
        verba.CopyKeysToHDD(Folder(A), copy);
        Assert.Equal(A + "01", verba.GetKeyID(copy, false));

        string other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        // ExtractKey reads B's public record from the base directory, and AddKeyToDictionary adds
        // it to the new directory, which then lists only B and checks clean.
        verba.AddKeyToDictionary(other, verba.ExtractKey(dir, B), true);
        Assert.Equal(B, Assert.Single(verba.ListKeysInDictionary(other, Series, true)).key_id);
        Assert.Equal(B, Assert.Single(verba.CheckSpr(other, Series, A, true)).key_id);
        // Writing C's record straight into the directory, bypassing AddKeyToDictionary, makes
        // CheckSpr fail with ERR_IMM.
        File.WriteAllBytes(Path.Combine(other, C + ".pub"), verba.ExtractKey(dir, C));
        Assert.Equal(VerbaErrorCode.ERR_IMM, Code(() => verba.CheckSpr(other, Series, A, true)));
        // SignSpr with A's keys accepts the directory as it stands, after which CheckSpr reports
        // both B and C.
        verba.SignSpr(other, Series, A, true);
        Assert.Equal(2, verba.CheckSpr(other, Series, A, true).Length);
    }
}
