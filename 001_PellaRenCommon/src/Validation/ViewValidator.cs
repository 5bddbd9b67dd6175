/*
 * Wraps an IValidated view model and reports its validity by delegating to IsValid.
 */
using PellaRen.Common.Abstract;

namespace PellaRen.Common.Validation
{
    public class ViewValidator
    {
        public IValidated _viewModel;
        public ViewValidator(IValidated viewModel)
        {
            _viewModel = viewModel;
        }
        public bool Validate()
        {
            return _viewModel.IsValid();

        }
    }
}
