/*
 * Rejects a profile by throwing InvalidDataException with a Portuguese message at the first rule
 * it breaks, and returns silently when every rule holds. Validate first checks that the strings
 * are present and the enums are defined. It then checks the email, website and mobile number, then
 * both images through ValidateImage. Last, it normalizes the document number and passes it to the
 * checksum or pattern that matches the selected type. The helpers are pure functions and share no
 * state.
 */
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

public static partial class UserProfileValidator
{
    /// <summary>
    /// The limit is inclusive: 2,097,152 bytes, so an image of exactly that size passes.
    /// </summary>
    private const int MaximumImageBytes = 2 * 1024 * 1024;

    public static void Validate(UserProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Deserialized JSON can leave these strings null despite their initializers; rejecting
        // that here lets every later step dereference them without further checks.
        if (profile.SocialName is null || profile.FullName is null || profile.LegalName is null ||
            profile.TradeName is null || profile.CompanyWebsite is null || profile.Email is null ||
            profile.Mobile is null || profile.DocumentNumber is null)
            throw new InvalidDataException("O backup contém dados de perfil incompletos.");
        // Enum.IsDefined rejects integers cast into the enum that name no member; a null
        // DocumentType skips the second check.
        if (!Enum.IsDefined(profile.PersonType))
            throw new InvalidDataException("Selecione um tipo de pessoa válido.");
        if (profile.DocumentType is { } selectedDocumentType && !Enum.IsDefined(selectedDocumentType))
            throw new InvalidDataException("Selecione um tipo de documento válido.");

        // An empty or whitespace-only email is allowed; only a non-empty trimmed value is parsed.
        var email = profile.Email.Trim();
        if (email.Length > 0)
        {
            try
            {
                var parsed = new MailAddress(email);
                // MailAddress also accepts a display name or angle brackets; requiring the parsed
                // address to equal the whole input, ignoring case, leaves only a bare address. The
                // FormatException thrown here is caught just below and rewrapped like a parse
                // failure.
                if (!string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("Informe um único endereço de email válido.");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("O email do perfil não é válido.", exception);
            }
        }

        // Blank is allowed; otherwise the trimmed value must be an absolute URI with scheme http
        // or https, so a host without a scheme fails.
        if (!string.IsNullOrWhiteSpace(profile.CompanyWebsite) &&
            (!Uri.TryCreate(profile.CompanyWebsite.Trim(), UriKind.Absolute, out var websiteUri) ||
             (websiteUri.Scheme != Uri.UriSchemeHttp && websiteUri.Scheme != Uri.UriSchemeHttps)))
            throw new InvalidDataException("Informe um site válido, começando com http:// ou https://.");

        // Non-digits are stripped first, so spaces, brackets and dashes are ignored; 0 digits
        // passes as no number, 10 or 11 pass, and counts such as 9 or 12 fail.
        var mobileDigits = NonDigit().Replace(profile.Mobile, string.Empty);
        if (mobileDigits.Length != 0 && mobileDigits.Length is not 10 and not 11)
            throw new InvalidDataException("Informe um celular com DDD e 10 ou 11 dígitos.");

        // Each image may be absent, provided its MIME type is blank too.
        ValidateImage(profile.ProfilePhotoData, profile.ProfilePhotoMimeType);
        ValidateImage(profile.CompanyLogoData, profile.CompanyLogoMimeType);
        var documentNumber = NormalizeDocument(profile.DocumentNumber);
        // With no number, a selected type is an error; with neither, validation ends successfully
        // here.
        if (string.IsNullOrWhiteSpace(documentNumber))
        {
            if (profile.DocumentType is not null)
                throw new InvalidDataException("Informe o número do documento selecionado.");

            return;
        }

        if (profile.DocumentType is not { } documentType)
            throw new InvalidDataException("Selecione o tipo do documento informado.");

        // Undefined types fall to false; RG, passport and voter registration are checked for shape
        // only, not for check digits.
        var isValid = documentType switch
        {
            ProfileDocumentType.Cpf => IsValidCpf(documentNumber),
            ProfileDocumentType.Cnpj => IsValidCnpj(documentNumber),
            ProfileDocumentType.Cnh => IsValidCnh(documentNumber),
            ProfileDocumentType.Rg => RgPattern().IsMatch(documentNumber),
            ProfileDocumentType.Passport => PassportPattern().IsMatch(documentNumber),
            ProfileDocumentType.VoterRegistration => VoterRegistrationPattern().IsMatch(documentNumber),
            _ => false
        };

        if (!isValid)
            throw new InvalidDataException("O número do documento não corresponde ao formato ou aos dígitos verificadores esperados.");
    }

    /// <summary>
    /// Upper-cases the value, then removes every character outside A-Z and 0-9; dots, slashes and
    /// dashes in a formatted number are dropped.
    /// </summary>
    private static string NormalizeDocument(string value) =>
        NonAlphaNumeric().Replace(value.ToUpperInvariant(), string.Empty);

    private static bool IsValidCpf(string value)
    {
        // A number with a letter, or made of one repeated character such as eleven 1s, is
        // rejected before the checksum.
        if (value.Length != 11 || !value.All(char.IsAsciiDigit) || value.All(character => character == value[0]))
            return false;

        var digits = value.Select(character => character - '0').ToArray();
        // The first check digit weights digits 0-8 with 10 down to 2; the second weights digits
        // 0-9, including the first check digit, with 11 down to 2.
        var first = CalculateCheckDigit(digits, 9, 10);
        var second = CalculateCheckDigit(digits, 10, 11);
        return digits[9] == first && digits[10] == second;
    }

    private static bool IsValidCnpj(string value)
    {
        if (value.Length != 14 || value.All(character => character == value[0]) ||
            value[..12].Any(character => !char.IsAsciiLetterOrDigit(character)) ||
            !char.IsAsciiDigit(value[12]) || !char.IsAsciiDigit(value[13]))
            return false;

        // Letters go through the same subtraction as digits: 'A' becomes 17 and 'B' becomes 18,
        // because 'A' is 17 code points after '0'.
        var digits = value.Select(character =>
            character is >= '0' and <= '9' ? character - '0' : character - 'A' + 17).ToArray();
        var first = CalculateCnpjDigit(digits, 12);
        var second = CalculateCnpjDigit(digits, 13);
        return digits[12] == first && digits[13] == second;
    }

    private static bool IsValidCnh(string value)
    {
        if (value.Length != 11 || !value.All(char.IsAsciiDigit) || value.All(character => character == value[0]))
            return false;

        var digits = value.Select(character => character - '0').ToArray();
        // The first digit weights the nine base digits 9 down to 1, and the second weights them 1
        // up to 9; a remainder of 10 becomes 0 in both.
        var first = digits[..9].Select((digit, index) => digit * (9 - index)).Sum() % 11;
        if (first >= 10) first = 0;
        var second = digits[..9].Select((digit, index) => digit * (index + 1)).Sum() % 11;
        if (second >= 10) second = 0;
        return digits[9] == first && digits[10] == second;
    }

    private static int CalculateCheckDigit(IReadOnlyList<int> digits, int digitCount, int weight)
    {
        var total = 0;
        for (var index = 0; index < digitCount; index++)
            total += digits[index] * (weight - index);

        var remainder = total % 11;
        // A remainder of 0 or 1 gives 0; otherwise the result is 11 minus it, so a remainder of 9
        // gives 2.
        return remainder < 2 ? 0 : 11 - remainder;
    }

    private static int CalculateCnpjDigit(IReadOnlyList<int> digits, int digitCount)
    {
        var total = 0;
        var weight = 2;
        // Weights run leftwards from the last included position as 2 to 9, then wrap to 2. With 12
        // digits, index 11 gets 2, index 4 gets 9, index 3 wraps to 2 and index 0 gets 5.
        for (var index = digitCount - 1; index >= 0; index--)
        {
            total += digits[index] * weight;
            weight = weight == 9 ? 2 : weight + 1;
        }

        var remainder = total % 11;
        return remainder < 2 ? 0 : 11 - remainder;
    }

    private static void ValidateImage(byte[]? image, string? mimeType)
    {
        if (image is null)
        {
            if (!string.IsNullOrWhiteSpace(mimeType))
                throw new InvalidDataException("O tipo de uma imagem do perfil foi informado sem a imagem.");

            return;
        }

        if (image.Length is 0 or > MaximumImageBytes)
            throw new InvalidDataException("Cada imagem do perfil deve ter no máximo 2 MB.");

        // The leading bytes must match the fixed signature for the type; the length guards keep
        // short arrays from indexing out of range.
        var isPng = image.Length >= 8 && image[0] == 0x89 && image[1] == 0x50 &&
                    image[2] == 0x4e && image[3] == 0x47 && image[4] == 0x0d &&
                    image[5] == 0x0a && image[6] == 0x1a && image[7] == 0x0a;
        var isJpeg = image.Length >= 3 && image[0] == 0xff && image[1] == 0xd8 && image[2] == 0xff;
        // The MIME type must equal "image/png" or "image/jpeg" exactly and agree with the
        // signature, so JPEG bytes labelled image/png fail.
        if (!(mimeType == "image/png" && isPng) && !(mimeType == "image/jpeg" && isJpeg))
            throw new InvalidDataException("As imagens do perfil devem estar em PNG ou JPEG válido.");
    }

    /// <summary>
    /// Matches 5 to 14 digits with an optional trailing letter; input is already upper-case.
    /// </summary>
    [GeneratedRegex("^\\d{5,14}[A-Z]?$")]
    private static partial Regex RgPattern();

    [GeneratedRegex("^[A-Z0-9]{6,20}$")]
    private static partial Regex PassportPattern();

    [GeneratedRegex("^\\d{12}$")]
    private static partial Regex VoterRegistrationPattern();

    [GeneratedRegex("[^A-Z0-9]")]
    private static partial Regex NonAlphaNumeric();

    /// <summary>
    /// Matches each non-digit; Replace with this keeps only the digits.
    /// </summary>
    [GeneratedRegex("\\D")]
    private static partial Regex NonDigit();
}
