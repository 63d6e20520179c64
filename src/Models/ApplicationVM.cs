/*
 * Carries a file upload object alongside a list of applications; the constructor sets neither.
 */
using System.Collections.Generic;
using Mdm.Dto;
using Mdm.Models;

namespace GoKart.Models
{
    public class ApplicationVM
    {
        public FileUploadDto FileUploadDto { get; set; }
        public List<Application> Applications { get; set; }
        public ApplicationVM()
        {
        }
    }
}
