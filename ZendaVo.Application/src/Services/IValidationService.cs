/*
 * Declares a validation contract where JSON text or a file path yields a ValidationResult, and two
 * single-string checks return bool.
 */
using ZendaVo.Application.DTOs.Validation;

namespace ZendaVo.Application.Services;

public interface IValidationService
{
    ValidationResult ValidateJson(string json);
    ValidationResult ValidateFromFile(string filePath);
    bool IsValidServerAddress(string value);
    bool IsValidUsername(string value);
}
